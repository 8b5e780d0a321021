// In-process stand-in for the RavenDB 5 client: bulk insert, database record settings,
// the raw documents command, index definitions and the Sparrow JSON types the library calls.
using Newtonsoft.Json;
using Raven.Client.Documents.Session;
using Raven.Client.Documents.Session.TimeSeries;
using Raven.Client.ServerWide;
using Sparrow.Json;

namespace Raven.Client.Documents.BulkInsert
{
    /// <summary>Writes documents and time series straight into the database when disposed.</summary>
    public class BulkInsertOperation : IDisposable
    {
        private readonly MemoryDatabase db;
        /// <summary>
        /// Queued writes reach the database only when Dispose runs them, whereas the real client
        /// streams documents to the server while the operation is still open.
        /// </summary>
        private readonly List<Action> pending = new();
        internal BulkInsertOperation(MemoryDatabase db) { this.db = db; }

        public void Store(object entity, string id) =>
            pending.Add(() => db.Docs[id] = (Conventions.DocumentConventions.DefaultGetCollectionName(entity.GetType()), JsonConvert.SerializeObject(entity)));

        public TimeSeriesBulkInsert TimeSeriesFor(string id, string name) => new TimeSeriesBulkInsert(this, id, name);

        public class TimeSeriesBulkInsert : IDisposable
        {
            private readonly BulkInsertOperation op; private readonly string id, name;
            internal TimeSeriesBulkInsert(BulkInsertOperation op, string id, string name) { this.op = op; this.id = id; this.name = name; }
            public void Append(DateTime timestamp, double value, string tag = null) => Append(timestamp, new[] { value }, tag);
            public void Append(DateTime timestamp, IEnumerable<double> values, string tag = null)
            {
                var e = new TimeSeriesEntry { Timestamp = timestamp, Values = values.ToArray(), Tag = tag };
                op.pending.Add(() => op.db.GetSeries(id, name, true)[timestamp] = e);
            }
            public void Dispose() { }
        }

        public void Dispose()
        {
            lock (db.Lock) foreach (var a in pending) a();
            pending.Clear();
        }
    }
}

namespace Raven.Client.Documents
{
    public partial class DocumentStore
    {
        public BulkInsert.BulkInsertOperation BulkInsert(string database = null) => new BulkInsert.BulkInsertOperation(GetDatabase(database));
    }
}

namespace Raven.Client.ServerWide
{
    public class DatabaseRecord
    {
        public string DatabaseName { get; set; }
        public Dictionary<string, string> Settings { get; set; } = new();
    }

    public class DatabaseRecordWithEtag : DatabaseRecord
    {
        public long Etag { get; set; }
    }
}

namespace Raven.Client.ServerWide.Operations
{
    public class DatabasePutResult
    {
        public long RaftCommandIndex { get; set; }
        public string Name { get; set; }
    }

    /// <summary>Reads a database record: its settings and the etag they were last written with.</summary>
    public class GetDatabaseRecordOperation : IServerOperation<DatabaseRecordWithEtag>
    {
        private readonly string name;
        public GetDatabaseRecordOperation(string database) { name = database; }
        DatabaseRecordWithEtag IServerOperation<DatabaseRecordWithEtag>.Execute(Documents.DocumentStore store)
        {
            var db = store.GetDatabase(name);
            lock (db.Lock) return new DatabaseRecordWithEtag { DatabaseName = name, Etag = db.RecordEtag, Settings = new Dictionary<string, string>(db.Settings) };
        }
    }

    /// <summary>Writes a database record back; refused when the record changed since the etag given.</summary>
    public class UpdateDatabaseOperation : IServerOperation<DatabasePutResult>
    {
        private readonly DatabaseRecord record; private readonly long etag;
        public UpdateDatabaseOperation(DatabaseRecord databaseRecord, long etag) { record = databaseRecord; this.etag = etag; }
        DatabasePutResult IServerOperation<DatabasePutResult>.Execute(Documents.DocumentStore store)
        {
            var db = store.GetDatabase(record.DatabaseName);
            lock (db.Lock) {
                if (db.RecordEtag != etag) throw new Exceptions.ConcurrencyException($"Database record of {record.DatabaseName} changed (etag {db.RecordEtag}, given {etag})");
                db.Settings.Clear();
                foreach (var kv in record.Settings) db.Settings[kv.Key] = kv.Value;
                return new DatabasePutResult { Name = record.DatabaseName, RaftCommandIndex = ++db.RecordEtag };
            }
        }
    }
}

namespace Sparrow.Json
{
    public class JsonOperationContext : IDisposable { public void Dispose() { } }

    /// <summary>A stored document as JSON; ToString gives its JSON with the @metadata block.</summary>
    public class BlittableJsonReaderObject
    {
        private readonly string json;
        internal BlittableJsonReaderObject(string json) { this.json = json; }
        public override string ToString() => json;
    }

    public class BlittableJsonReaderArray : List<BlittableJsonReaderObject> { }
}

namespace Raven.Client.Documents.Commands
{
    /// <summary>Writes one document at once (no SaveChanges); an id ending in "/" gets the next number of that prefix.</summary>
    public class PutDocumentCommand : IRavenCommand
    {
        private readonly string id;
        private readonly BlittableJsonReaderObject document;
        /// <summary>
        /// The conventions and changeVector arguments are ignored, so no concurrency check is made
        /// here; the real command sends the change vector, and a mismatch makes the put fail.
        /// </summary>
        public PutDocumentCommand(Conventions.DocumentConventions conventions, string id, string changeVector, BlittableJsonReaderObject document)
        { this.id = id; this.document = document ?? throw new ArgumentNullException(nameof(document)); }
        public string Result { get; private set; }

        void IRavenCommand.Execute(MemoryDatabase db)
        {
            var o = Newtonsoft.Json.Linq.JObject.Parse(document.ToString());
            string coll = (o["@metadata"]?["@collection"]?.ToString()) ?? "@empty";
            o.Remove("@metadata");
            lock (db.Lock) {
                string docId = id;
                if (string.IsNullOrEmpty(docId) || docId.EndsWith("/")) {
                    string prefix = string.IsNullOrEmpty(docId) ? coll.ToLowerInvariant() + "/" : docId;
                    docId = db.NextId(prefix, "-A");
                }
                db.Docs[docId] = (coll, o.ToString(Formatting.None));
                Result = docId;
            }
        }
    }

    public class GetDocumentsResult
    {
        public BlittableJsonReaderArray Results { get; set; }
    }

    public interface IRavenCommand { internal void Execute(MemoryDatabase db); }

    /// <summary>Reads a page of stored documents, in id order, each with its @metadata (@id, @collection).</summary>
    public class GetDocumentsCommand : IRavenCommand
    {
        private readonly int start, pageSize;
        public GetDocumentsCommand(int start, int pageSize) { this.start = start; this.pageSize = pageSize; }
        public GetDocumentsResult Result { get; private set; }

        void IRavenCommand.Execute(MemoryDatabase db)
        {
            var arr = new BlittableJsonReaderArray();
            lock (db.Lock)
                foreach (var d in db.Docs.OrderBy(d => d.Key, StringComparer.OrdinalIgnoreCase).Skip(start).Take(pageSize)) {
                    var o = Newtonsoft.Json.Linq.JObject.Parse(d.Value.Json);
                    // Only @id and @collection are written here, while real RavenDB metadata also
                    // carries @change-vector and @last-modified.
                    o["@metadata"] = new Newtonsoft.Json.Linq.JObject { ["@id"] = d.Key, ["@collection"] = d.Value.Collection };
                    arr.Add(new BlittableJsonReaderObject(o.ToString(Formatting.None)));
                }
            Result = new GetDocumentsResult { Results = arr };
        }
    }
}

namespace Raven.Client.Http
{
    public partial class RequestExecutor
    {
        private readonly Documents.MemoryDatabase db;
        internal RequestExecutor(Documents.MemoryDatabase db) { this.db = db; }
        /// <summary>
        /// Runs the command in process and ignores the context, whereas the real executor sends the
        /// command over HTTP to the server.
        /// </summary>
        public void Execute(Documents.Commands.IRavenCommand command, JsonOperationContext context) => command.Execute(db);
    }
}

namespace Raven.Client
{
    public static class Constants
    {
        /// <summary>Index constants; imported by the library with no member read.</summary>
        public static class Indexing { }
    }
}
