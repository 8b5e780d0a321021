// TimeHistory members the measurement store (Db.TimeSerie) uses: a second value block per row and the rows as nullable values.
namespace MiriLia.NsUtility
{
    public partial class TimeHistory
    {
        /// <summary>
        /// Second value block of each row (e.g. the spectral values of a stored series file); as long as
        /// Timestamps when set.
        /// </summary>
        public double[][] Values2;

        /// <summary>Every row as (timestamp, values), a NaN value given as null.</summary>
        public List<(DateTime, double?[])> SelectAllValues() =>
            Timestamps.Select((t, i) => (t, Values[i].Select(v => double.IsNaN(v) ? (double?)null : v).ToArray())).ToList();
    }
}
