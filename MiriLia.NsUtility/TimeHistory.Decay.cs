// TimeHistory members the reverberation code uses: single band and wideband views, masking, level searches, block averaging.
namespace MiriLia.NsUtility
{
    public partial class TimeHistory
    {
        /// <summary>Number of values per row (bands).</summary>
        public int Rank => Count > 0 ? Values[0].Length : 0;

        /// <summary>The first value of every row.</summary>
        public List<double> FirstValues => Values?.Select(v => v[0]).ToList() ?? new List<double>();

        public DateTime FirstTimstamp() => Count > 0 ? Timestamps[0] : DateTime.MinValue;

        public double[] FirstValue() => Count > 0 ? Values[0] : Array.Empty<double>();

        /// <summary>The row at ts, or the last row before it (the first row when ts comes first).</summary>
        public double[] this[DateTime ts]
        {
            get
            {
                int i = Array.FindLastIndex(Timestamps, t => t <= ts);
                return Values[i < 0 ? 0 : i];
            }
        }

        /// <summary>A history with the single band column.</summary>
        public TimeHistory GetSingleValueTimehistory(int band)
        {
            return new TimeHistory { Name = Name, Period = Period, Timestamps = Timestamps?.ToArray(), Values = Values?.Select(v => new[] { v[band] }).ToArray() };
        }

        /// <summary>A single column history with the energy sum of the bands (one column per band).</summary>
        public TimeHistory GetWideBand(double[] bands)
        {
            return new TimeHistory { Name = Name, Period = Period, Timestamps = Timestamps?.ToArray(), Values = Values?.Select(v => new[] { 10 * Math.Log10(v.Take(bands.Length).Sum(l => Math.Pow(10, l / 10))) }).ToArray() };
        }

        /// <summary>The rows outside every mask; no masks keep all rows.</summary>
        public TimeHistory Maschera(List<IntervalloDateTime> masks)
        {
            if (masks == null || masks.Count == 0)
                return this;
            var rows = Enumerable.Range(0, Count).Where(i => !masks.Any(m => m.Start <= Timestamps[i] && Timestamps[i] <= m.End)).ToArray();
            return new TimeHistory { Name = Name, Period = Period, Timestamps = rows.Select(i => Timestamps[i]).ToArray(), Values = rows.Select(i => Values[i]).ToArray() };
        }

        /// <summary>The rows inside the interval; inizioEscluso drops a row stamped at its start.</summary>
        public TimeHistory Filtra(IntervalloDateTime intervallo, bool fineInclusa, bool inizioEscluso)
        {
            var th = Filtra(intervallo, fineInclusa);
            return inizioEscluso && th.Count > 0 && th.Timestamps[0] == intervallo.Start ? th.Filtra(1, th.Count - 1, true) : th;
        }

        /// <summary>Index of the row nearest to ts, or (nearest false) of the first row at or after ts; -1 when none.</summary>
        public int IndexOf(DateTime ts, bool nearest = true)
        {
            if (Count == 0)
                return -1;
            int after = Array.FindIndex(Timestamps, t => t >= ts);
            if (!nearest)
                return after;
            if (after < 0)
                return Count - 1;
            return after > 0 && ts - Timestamps[after - 1] < Timestamps[after] - ts ? after - 1 : after;
        }

        /// <summary>The first row whose first value falls to value or below (the last row when none does).</summary>
        public (DateTime timestamp, int index) GetFirstTimestampFromValue(double value)
        {
            int i = Array.FindIndex(Values, v => v[0] <= value);
            if (i < 0)
                i = Count - 1;
            return (Timestamps[i], i);
        }

        /// <summary>
        /// Searching backward from startIndex (-1 the last row), the last row whose band value is at
        /// or above value (sopra) or at or below it; index -1 when none.
        /// </summary>
        public (DateTime timestamp, int index) GetLastTimestampFromValue(double value, int band, bool sopra, int startIndex)
        {
            for (int i = startIndex < 0 ? Count - 1 : startIndex; i >= 0; i--)
            {
                if (sopra ? Values[i][band] >= value : Values[i][band] <= value)
                    return (Timestamps[i], i);
            }
            return (DateTime.MinValue, -1);
        }

        /// <summary>
        /// From the first row at or after start, the rows where the band level lies between low and high:
        /// tsInf is the first row at or below high, tsSup the last row before the level drops under low; -1 when none.
        /// </summary>
        public (int tsSup, int tsInf) FiltraDesc(DateTime start, int band, double low, double high)
        {
            int from = IndexOf(start, false);
            int inf = from < 0 ? -1 : Array.FindIndex(Values, from, v => v[band] <= high);
            if (inf < 0)
                return (-1, -1);
            int below = Array.FindIndex(Values, inf, v => v[band] < low);
            return (below < 0 ? Count - 1 : below - 1, inf);
        }

        /// <summary>Energy average over windows of span periods (FunzioniMatematiche.AvgSquared).</summary>
        public TimeHistory AvgSquared(int span) => FunzioniMatematiche.AvgSquared(this, -1, span);
    }
}
