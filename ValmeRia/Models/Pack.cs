/*
 * Declares Pack, which pairs a numeric rate with a description, and LFQueryPosition, whose members
 * are numbered from 1 rather than 0.
 */
namespace ValmeRia.Models
{
    public class Pack
    {
        public long Rate { get; set; }
        public string Description { get; set; }

        public Pack(long rate, string desc)
        {
            Rate = rate;
            Description = desc;
        }

    }

    public enum LFQueryPosition
    {
        Current = 1,
        First,
        Previous,
        Next,
        Last
    }
}
