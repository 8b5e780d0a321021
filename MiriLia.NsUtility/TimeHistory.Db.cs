// TimeHistory members the measurement store (Db.TimeSerie) uses: a second value block per row and the rows as nullable values.
namespace MiriLia.NsUtility
{
    public partial class TimeHistory
    {
        /// <summary>
        /// The values of each row as a stored series file (.ts.json, written from Values) gives them back on import.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public double[][] Values2 => Values;

        /// <summary>Every row as (timestamp, values), a NaN value given as null.</summary>
        public List<(DateTime, double?[])> SelectAllValues() =>
            Timestamps.Select((t, i) => (t, Values[i].Select(v => double.IsNaN(v) ? (double?)null : v).ToArray())).ToList();
    }
}
