using System;
using System.Collections.Generic;

namespace ValmeRia.Models
{
    public class QueryText : IEqualityComparer<QueryText>
    {
        public string SearchText { get; set; }
        public string SearchDate { get; set; }

        public QueryText()
        {

        }

        public QueryText(string qText, string qDate)
        {
            SearchText = qText;
            SearchDate = qDate;
        }

        /// <summary>
        /// Two nulls compare unequal here, and SearchDate is ignored, so queries match on text
        /// alone.
        /// </summary>
        public bool Equals(QueryText x, QueryText y)
        {
            //Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            return x.SearchText == y.SearchText;
        }

        // If Equals() returns true for a pair of objects
        // then GetHashCode() must return the same value for these objects.

        public int GetHashCode(QueryText obj)
        {
            var hashSearchText = obj.SearchText == null ? 0 : obj.SearchText.GetHashCode();

            return hashSearchText;
        }

    }

    /// <summary>
    /// Starts at 1, so an unset value 0 matches no query type.
    /// </summary>
    public enum LfQueryType
    {
        Default = 1,
        Main,
        Docid,
        Citation,
        Section,
        CaseFurther,
        SupremeTracker,
        Label,
        New,
        Important
    }

}
