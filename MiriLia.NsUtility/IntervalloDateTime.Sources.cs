// IntervalloDateTime members the source (Sorgente) code uses: change notification of Start/End, the
// collapsed (empty) state, time ordering, merging of interval lists and the period of a split.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace MiriLia.NsUtility
{
    public partial class IntervalloDateTime : INotifyPropertyChanged
    {
        /// <summary>Raised when Start or End changes (a source recomputes its span and duration).</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>An interval of no length (End not after Start) covers no time.</summary>
        [JsonIgnore]
        public bool Collapsed => End <= Start;

        /// <summary>Time order: by Start, then by End.</summary>
        public static int Comparison(IntervalloDateTime a, IntervalloDateTime b)
        {
            int c = a.Start.CompareTo(b.Start);
            return c != 0 ? c : a.End.CompareTo(b.End);
        }

        /// <summary>
        /// The union of the two lists in time order: overlapping or touching intervals become one.
        /// With escludiCollassati, intervals of no length are dropped first.
        /// </summary>
        public static List<IntervalloDateTime> MergeIntervalli(List<IntervalloDateTime> a, List<IntervalloDateTime> b, bool escludiCollassati)
        {
            List<IntervalloDateTime> tutti = (a ?? new List<IntervalloDateTime>()).Concat(b ?? new List<IntervalloDateTime>())
                .Where(i => i != null && !(escludiCollassati && i.Collapsed)).ToList();
            tutti.Sort(Comparison);

            List<IntervalloDateTime> ret = new List<IntervalloDateTime>();
            foreach (IntervalloDateTime i in tutti)
            {
                IntervalloDateTime last = ret.Count > 0 ? ret[ret.Count - 1] : null;
                if (last != null && i.Start <= last.End)
                {
                    if (i.End > last.End)
                    {
                        last.End = i.End;
                    }
                }
                else
                {
                    ret.Add(new IntervalloDateTime(i.Start, i.End));
                }
            }
            return ret;
        }

        /// <summary>
        /// The period of length periodo holding istante, on the grid of periods that starts at inizio.
        /// intervalloAllargato gives the whole period; otherwise it starts at istante.
        /// </summary>
        public static IntervalloDateTime GetPeriodo(DateTime inizio, DateTime istante, TimeSpan periodo, bool intervalloAllargato)
        {
            if (periodo <= TimeSpan.Zero)
            {
                return new IntervalloDateTime(istante, istante);
            }
            long n = (long)Math.Floor((double)(istante - inizio).Ticks / periodo.Ticks);
            DateTime start = inizio + TimeSpan.FromTicks(n * periodo.Ticks);
            DateTime end = start + periodo;
            return new IntervalloDateTime(intervalloAllargato ? start : istante, end);
        }
    }
}
