// TimeHistory members the analysis code uses: selecting rows by interval or by point range, the gap indexes and their filling, the peak threshold of a filtered sonogram.
namespace MiriLia.NsUtility
{
    public partial class TimeHistory
    {
        /// <summary>Indexes of the rows that follow a gap in the recording.</summary>
        public List<int> HolesIndex { get; set; }

        /// <summary>Threshold a band must stand out from its neighbours by (filtered sonogram).</summary>
        public double ValoreSpicco { get; set; }

        public DateTime LastTimestamp()
        {
            return Count > 0 ? Timestamps[Count - 1] : DateTime.MinValue;
        }

        /// <summary>The rows inside the interval; fineInclusa keeps a row stamped at its end.</summary>
        public TimeHistory Filtra(IntervalloDateTime intervallo, bool fineInclusa)
        {
            return Filtra(new List<IntervalloDateTime> { intervallo }, fineInclusa);
        }

        /// <summary>The rows inside any of the intervals; fineInclusa keeps a row stamped at an end.</summary>
        public TimeHistory Filtra(List<IntervalloDateTime> intervalli, bool fineInclusa)
        {
            List<int> righe = new List<int>();
            for (int i = 0; i < Count; i++)
            {
                DateTime t = Timestamps[i];
                if (intervalli != null && intervalli.Any(iv => iv.Start <= t && (t < iv.End || (fineInclusa && t == iv.End))))
                {
                    righe.Add(i);
                }
            }
            return Copia(righe);
        }

        /// <summary>numPoints rows from startPoint, going forward (avanti) or backward; clipped to the history.</summary>
        public TimeHistory Filtra(int startPoint, int numPoints, bool avanti)
        {
            int from = avanti ? startPoint : startPoint - numPoints + 1;
            int to = from + numPoints;
            List<int> righe = new List<int>();
            for (int i = Math.Max(from, 0); i < Math.Min(to, Count); i++)
            {
                righe.Add(i);
            }
            return Copia(righe);
        }

        /// <summary>
        /// The history with its gaps filled: one row per Period between two rows farther apart,
        /// valued as the row before (ripetiValore) or -1, the missing-sample mark.
        /// </summary>
        public TimeHistory TimeHistoryConnected(bool ripetiValore)
        {
            if (HolesIndex == null || HolesIndex.Count == 0 || Period <= 0 || Count == 0)
            {
                return this;
            }
            TimeSpan passo = TimeSpan.FromMilliseconds(Period);
            List<DateTime> ts = new List<DateTime>();
            List<double[]> vs = new List<double[]>();
            for (int i = 0; i < Count; i++)
            {
                if (i > 0)
                {
                    for (DateTime t = Timestamps[i - 1] + passo; Timestamps[i] - t >= passo / 2; t += passo)
                    {
                        ts.Add(t);
                        vs.Add(ripetiValore ? Values[i - 1] : Values[i - 1].Select(v => -1.0).ToArray());
                    }
                }
                ts.Add(Timestamps[i]);
                vs.Add(Values[i]);
            }
            return new TimeHistory { Name = Name, Period = Period, Timestamps = ts.ToArray(), Values = vs.ToArray() };
        }

        private TimeHistory Copia(List<int> righe)
        {
            return new TimeHistory
            {
                Name = Name,
                Period = Period,
                Timestamps = righe.Select(i => Timestamps[i]).ToArray(),
                Values = righe.Select(i => Values[i]).ToArray()
            };
        }
    }
}
