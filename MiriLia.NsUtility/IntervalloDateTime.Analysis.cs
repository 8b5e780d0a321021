// IntervalloDateTime member the analysis code uses: whether an instant falls in any interval of a list (the masks).
namespace MiriLia.NsUtility
{
    public partial class IntervalloDateTime
    {
        /// <summary>True when dt lies in one of the intervals; estremiInclusi counts their ends as inside.</summary>
        public static bool PointIn(List<IntervalloDateTime> intervalli, DateTime dt, bool estremiInclusi = true)
        {
            return intervalli != null && intervalli.Any(i => estremiInclusi
                ? i.Start <= dt && dt <= i.End
                : i.Start < dt && dt < i.End);
        }
    }
}
