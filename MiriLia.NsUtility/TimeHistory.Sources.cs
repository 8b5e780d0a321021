// TimeHistory members the source (Sorgente) and impulse code use: a second timestamp per row and
// the split of a history into one history per interval.
namespace MiriLia.NsUtility
{
    public partial class TimeHistory
    {
        /// <summary>
        /// Second timestamp of each row, for rows that stand for a span (e.g. hourly repetition counts:
        /// the last hour of the span); as long as Timestamps when set.
        /// </summary>
        public DateTime[] Timestamps2;

        /// <summary>
        /// One history per interval holding the rows inside it, ends included. With floor, each
        /// interval start is moved back to the sampling grid (Period), so the sample that covers it is kept.
        /// </summary>
        public IEnumerable<TimeHistory> Filtra2(List<IntervalloDateTime> intervalli, bool floor)
        {
            foreach (IntervalloDateTime iv in intervalli ?? new List<IntervalloDateTime>())
            {
                DateTime start = iv.Start;
                if (floor && Period > 0)
                {
                    long passo = TimeSpan.FromMilliseconds(Period).Ticks;
                    start = new DateTime(start.Ticks - start.Ticks % passo, start.Kind);
                }
                yield return Filtra(new IntervalloDateTime(start, iv.End), true);
            }
        }
    }
}
