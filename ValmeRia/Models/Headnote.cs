/*
 * Holds one headnote record together with its text, court and citation metadata, and the
 * visibility flags and colour a Xamarin.Forms view can bind to. It is a plain property bag with no
 * behaviour, so whichever code fills it decides how the flags relate to each other.
 */
using Xamarin.Forms;

namespace ValmeRia.Models
{
    public class Headnote
    {
        public string HeadnoteId { get; set; }
        public long HeadlineId { get; set; }
        public string HeadnoteText { get; set; }
        public long LFDocId { get; set; }
        public string LFDocInfo { get; set; }
        /// <summary>
        /// StarRating is stored independently of the Star and StarGray flags below. Nothing in this
        /// class derives those flags from it, so callers must keep them consistent.
        /// </summary>
        public int StarRating { get; set; }
        public bool ShareVisible { get; set; }
        public bool FavoriteVisible { get; set; }
        public bool FullTextVisible { get; set; }
        public string FullTextLabel { get; set; }
        public bool ShowInList { get; set; }
        public long FavoriteId { get; set; }
        public string DocURL { get; set; }
        public string Court { get; set; }
        public string Judge { get; set; }
        public string DOD { get; set; }
        public string PublishDate { get; set; }
        public string ReportedIn { get; set; }
        public string JalvaNoDocIdLine { get; set; }
        public string Citation { get; set; }
        public bool CitationVisible { get; set; }
        public bool ReportLineVisible { get; set; }
        public string PageNumber { get; set; }
        public bool Star1 { get; set; }
        public bool Star2 { get; set; }
        public bool Star3 { get; set; }
        public bool Star4 { get; set; }
        public bool Star5 { get; set; }
        public bool Star6 { get; set; }
        public bool Star7 { get; set; }
        public bool Star8 { get; set; }
        public bool Star9 { get; set; }
        public bool Star10 { get; set; }
        public bool StarGray1 { get; set; }
        public bool StarGray2 { get; set; }
        public bool StarGray3 { get; set; }
        public bool StarGray4 { get; set; }
        public bool StarGray5 { get; set; }
        public bool StarGray6 { get; set; }
        public bool StarGray7 { get; set; }
        public bool StarGray8 { get; set; }
        public bool StarGray9 { get; set; }
        public bool StarGray10 { get; set; }
        public long TextFontSize { get; set; }
        public Color BackgroundColor { get; set; }

        /// <summary>
        /// Sets only the id, text, document id and rating. lfDocId arrives as int and widens to
        /// long, and every other property keeps its type's default value.
        /// </summary>
        public Headnote(string hnId, string hnText, int lfDocId, int starRating)
        {
            HeadnoteId = hnId;
            HeadnoteText = hnText;
            LFDocId = lfDocId;
            StarRating = starRating;
        }

        /// <summary>
        /// Leaves every property at its type's default, so every value must be set afterwards.
        /// </summary>
        public Headnote() { }
    }
}
