// In-process stand-in for the RavenDB 5 client: time series read operations sent to the store.
using Raven.Client.Documents.Session.TimeSeries;

namespace Raven.Client.Documents.Operations.TimeSeries
{
    /// <summary>
    /// In this stub the paging arguments of GetMultipleTimeSeriesOperation are accepted but
    /// ignored, and every entry of each range is returned with TotalResults left null; the RavenDB
    /// client pages each range with start and pageSize.
    /// </summary>
    public class TimeSeriesRange
    {
        public string Name { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
    }

    public class TimeSeriesRangeResult
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public TimeSeriesEntry[] Entries { get; set; }
        public long? TotalResults { get; set; }
    }

    public class TimeSeriesDetails
    {
        public string Id { get; set; }
        public Dictionary<string, List<TimeSeriesRangeResult>> Values { get; set; }
    }

    public class GetTimeSeriesOperation : IOperation<TimeSeriesRangeResult>
    {
        private readonly string docId, name; private readonly DateTime? from, to; private readonly int start, pageSize;
        public GetTimeSeriesOperation(string docId, string timeseries, DateTime? from = null, DateTime? to = null, int start = 0, int pageSize = int.MaxValue)
        { this.docId = docId; name = timeseries; this.from = from; this.to = to; this.start = start; this.pageSize = pageSize; }

        TimeSeriesRangeResult IOperation<TimeSeriesRangeResult>.Execute(MemoryDatabase db)
        {
            var e = db.Range(docId, name, from, to);
            return new TimeSeriesRangeResult { From = from ?? DateTime.MinValue, To = to ?? DateTime.MaxValue, Entries = e.Skip(start).Take(pageSize).ToArray(), TotalResults = e.Length };
        }
    }

    public class GetMultipleTimeSeriesOperation : IOperation<TimeSeriesDetails>
    {
        private readonly string docId; private readonly IEnumerable<TimeSeriesRange> ranges;
        public GetMultipleTimeSeriesOperation(string docId, IEnumerable<TimeSeriesRange> ranges, int start = 0, int pageSize = int.MaxValue)
        { this.docId = docId; this.ranges = ranges; }

        TimeSeriesDetails IOperation<TimeSeriesDetails>.Execute(MemoryDatabase db)
        {
            var d = new TimeSeriesDetails { Id = docId, Values = new Dictionary<string, List<TimeSeriesRangeResult>>() };
            foreach (var r in ranges) {
                if (!d.Values.TryGetValue(r.Name, out var list)) d.Values[r.Name] = list = new List<TimeSeriesRangeResult>();
                list.Add(new TimeSeriesRangeResult { From = r.From ?? DateTime.MinValue, To = r.To ?? DateTime.MaxValue, Entries = db.Range(docId, r.Name, r.From, r.To) });
            }
            return d;
        }
    }
}
