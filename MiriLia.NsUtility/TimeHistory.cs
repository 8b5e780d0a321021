namespace MiriLia.NsUtility
{
    /// <summary>
    /// A measured level history: one timestamp per row and, per row, one value per band.
    /// Period is the sampling period in milliseconds.
    /// </summary>
    public partial class TimeHistory
    {
        public TimeHistory()
        {
        }

        public TimeHistory(int count)
        {
            Timestamps = new DateTime[count];
            Values = new double[count][];
        }

        public string Name { get; set; }
        public double Period { get; set; }
        public DateTime[] Timestamps;
        public double[][] Values;
        public int Count => Timestamps?.Length ?? 0;

        /// <summary>The whole span of the history, from its first to its last timestamp.</summary>
        public IntervalloDateTime InteroIntervallo => new IntervalloDateTime(Timestamps[0], Timestamps[Count - 1]);
    }
}
