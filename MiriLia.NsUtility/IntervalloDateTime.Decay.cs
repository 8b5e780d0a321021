// IntervalloDateTime members the reverberation code uses: copy constructor and the level (Max) of a background interval.
namespace MiriLia.NsUtility
{
    public partial class IntervalloDateTime
    {
        public IntervalloDateTime(IntervalloDateTime src) : this(src.Start, src.End)
        {
            Max = src.Max;
        }

        /// <summary>Level threshold of the interval (background level plus margin).</summary>
        public double Max { get; set; }
    }
}
