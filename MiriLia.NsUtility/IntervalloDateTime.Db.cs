// IntervalloDateTime members the measurement store (Db.TimeSerie) uses: a name and the split of a range into slices.
namespace MiriLia.NsUtility
{
    public partial class IntervalloDateTime
    {
        /// <summary>Name of what the interval marks, e.g. the audio series it comes from.</summary>
        public string Name { get; set; }

        /// <summary>
        /// Consecutive slices of length delta from start up to limit, each ending a tick before the next
        /// starts (so none overlap) and the last one cut at limit; a range with no length (or no delta)
        /// gives one slice from start to end.
        /// </summary>
        public static List<IntervalloDateTime> GetSlices(DateTime limit, ref DateTime start, ref DateTime end, TimeSpan delta)
        {
            var slices = new List<IntervalloDateTime>();
            if (delta <= TimeSpan.Zero || limit <= start)
            {
                slices.Add(new IntervalloDateTime(start, end));
                return slices;
            }
            for (DateTime from = start; from < limit; from += delta)
                slices.Add(new IntervalloDateTime(from, from + delta < limit ? from + delta - TimeSpan.FromTicks(1) : limit));
            return slices;
        }
    }
}
