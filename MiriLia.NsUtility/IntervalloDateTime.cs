/*
 * A time span from Start to End; each assignment of either bound raises PropertyChanged, even when
 * the value is unchanged.
 */
namespace MiriLia.NsUtility
{
    /// <summary>
    /// A span of time from Start to End.
    /// </summary>
    public partial class IntervalloDateTime
    {
        public IntervalloDateTime()
        {
        }

        public IntervalloDateTime(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; set { field = value; OnPropertyChanged(); } }
        public DateTime End { get; set { field = value; OnPropertyChanged(); } }
        /// <summary>
        /// Negative when End is before Start.
        /// </summary>
        public TimeSpan Durata => End - Start;
    }
}
