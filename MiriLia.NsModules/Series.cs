/*
 * Shapes for deserializing a time series. Series holds untyped event, status, marker and overload
 * arrays plus typed statuses, and each Status names a list of Datum intervals bounded by
 * timestamps.
 */
namespace MiriLia.NsModules
{
    public class Series
    {
        public object[] events { get; set; } = new object[0];

        public object[] status { get; set; } = new object[0];

        public object[] markers { get; set; } = new object[0];

        public Status[] statuses { get; set; } = new Status[0];

        public object[] overloads { get; set; } = new object[0];
    }

    public class Status
    {
        public string name { get; set; } = string.Empty;

        public Datum[] data { get; set; } = new Datum[0];
    }

    public class Datum
    {
        public long fromTimestamp { get; set; }

        public long toTimestamp { get; set; }
    }
}
