// IntervalloDateTime: identifier and the parts of an interval left free by masking intervals.
namespace MiriLia.NsUtility
{
    public partial class IntervalloDateTime
    {
        public string Id { get; set; }

        /// <summary>
        /// Splits intervallo by the masks: the returned intervals cover what no mask covers, in time order.
        /// With no masks the result holds intervallo only.
        /// </summary>
        public static List<IntervalloDateTime> Maschera(IntervalloDateTime intervallo, List<IntervalloDateTime> maschere)
        {
            var ret = new List<IntervalloDateTime>();
            DateTime cur = intervallo.Start;
            foreach (var m in (maschere ?? new List<IntervalloDateTime>()).Where(m => m != null && m.End > intervallo.Start && m.Start < intervallo.End).OrderBy(m => m.Start))
            {
                if (m.Start > cur)
                    ret.Add(new IntervalloDateTime(cur, m.Start));
                if (m.End > cur)
                    cur = m.End;
            }
            if (cur < intervallo.End)
                ret.Add(new IntervalloDateTime(cur, intervallo.End));
            return ret;
        }
    }
}
