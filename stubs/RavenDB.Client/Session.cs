// In-process stand-in for the RavenDB 5 client: sessions with identity map, Store/Load/Delete,
// SaveChanges (a loaded document keeps its collection and the stored properties its type lacks,
// and is written only when changed), LINQ queries over stored documents, time series,
// attachments and raw RQL queries.
using System.Collections;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Raven.Client.Documents.Conventions;
using Raven.Client.Documents.Operations.Attachments;
using Raven.Client.Documents.Queries.TimeSeries;
using Raven.Client.Documents.Session.TimeSeries;

namespace Raven.Client.Documents.Session
{
    public class SessionOptions
    {
        public string Database { get; set; }
        public bool NoTracking { get; set; }
        public bool NoCaching { get; set; }
        public TransactionMode TransactionMode { get; set; }
    }

    public enum TransactionMode { SingleNode, ClusterWide }

    public interface IDocumentSession : IDisposable
    {
        IAdvancedSessionOperations Advanced { get; }
        void Store(object entity);
        void Store(object entity, string id);
        T Load<T>(string id);
        Dictionary<string, T> Load<T>(IEnumerable<string> ids);
        void Delete(string id);
        void Delete<T>(T entity);
        void SaveChanges();
        IQueryable<T> Query<T>(string indexName = null, string collectionName = null, bool isMapReduce = false);
        ISessionDocumentTimeSeries TimeSeriesFor(string documentId, string name);
        ISessionDocumentTimeSeries TimeSeriesFor(object entity, string name);
    }

    public interface IAdvancedSessionOperations
    {
        int MaxNumberOfRequestsPerSession { get; set; }
        IAttachmentsSessionOperations Attachments { get; }
        List<string> GetTimeSeriesFor<T>(T instance);
        IRawDocumentQuery<T> RawQuery<T>(string query);
        string GetDocumentId(object entity);
        Raven.Client.Http.RequestExecutor RequestExecutor { get; }
        Sparrow.Json.JsonOperationContext Context { get; }
        IJsonConverter JsonConverter { get; }
    }

    /// <summary>Where a hand-built document goes: its collection.</summary>
    public class DocumentInfo
    {
        public string Id { get; set; }
        public string Collection { get; set; }
    }

    public interface IJsonConverter
    {
        Sparrow.Json.BlittableJsonReaderObject ToBlittable(object entity, DocumentInfo documentInfo);
    }

    public interface IAdvancedDocumentSessionOperations : IAdvancedSessionOperations { }

    public interface IRawDocumentQuery<T> : IEnumerable<T>
    {
        IRawDocumentQuery<T> AddParameter(string name, object value);
    }

    public interface ISessionDocumentTimeSeries
    {
        void Append(DateTime timestamp, double value, string tag = null);
        void Append(DateTime timestamp, IEnumerable<double> values, string tag = null);
        TimeSeriesEntry[] Get(DateTime? from = null, DateTime? to = null, int start = 0, int pageSize = int.MaxValue);
        void Delete(DateTime? from = null, DateTime? to = null);
        void Delete(DateTime at);
        IEnumerator<TimeSeriesEntry> Stream(DateTime? from = null, DateTime? to = null, TimeSpan? offset = null);
    }

    public interface IAttachmentsSessionOperations
    {
        void Store(string documentId, string name, Stream stream, string contentType = null);
        void Store(object entity, string name, Stream stream, string contentType = null);
        AttachmentResult Get(string documentId, string name);
        AttachmentResult Get(object entity, string name);
        AttachmentResult GetRange(string documentId, string name, long? from, long? to);
        AttachmentResult GetRange(object entity, string name, long? from, long? to);
        AttachmentName[] GetNames(object entity);
        bool Exists(string documentId, string name);
        void Delete(string documentId, string name);
        void Delete(object entity, string name);
    }

    internal class DocumentSession : IDocumentSession, IAdvancedDocumentSessionOperations, IAttachmentsSessionOperations
    {
        private static readonly JsonSerializerSettings Json = new() { TypeNameHandling = TypeNameHandling.None, ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
        private readonly MemoryDatabase db;
        private readonly Dictionary<string, object> byId = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<object, string> ids = new(ReferenceEqualityComparer.Instance);
        private readonly HashSet<string> deletes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<object, (string Collection, string Json)> loaded = new(ReferenceEqualityComparer.Instance);
        private readonly List<Action> pending = new();
        private int requests;

        internal DocumentSession(DocumentStore store, MemoryDatabase db, DocumentConventions conventions)
        {
            this.db = db;
            MaxNumberOfRequestsPerSession = conventions.MaxNumberOfRequestsPerSession;
        }

        public IAdvancedSessionOperations Advanced => this;
        public IAttachmentsSessionOperations Attachments => this;
        public int MaxNumberOfRequestsPerSession { get; set; }

        private void Request()
        {
            if (++requests > MaxNumberOfRequestsPerSession)
                throw new InvalidOperationException($"The maximum number of requests ({MaxNumberOfRequestsPerSession}) allowed for this session has been reached.");
        }

        private static System.Reflection.PropertyInfo IdProperty(Type t) => t.GetProperty("Id");

        public void Store(object entity) => Store(entity, null);

        public void Store(object entity, string id)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (ids.TryGetValue(entity, out var known) && id == null) return;
            var p = IdProperty(entity.GetType());
            id ??= p?.GetValue(entity) as string;
            if (string.IsNullOrEmpty(id) || id.EndsWith("/") || id.EndsWith("|")) {
                string prefix = string.IsNullOrEmpty(id) ? DocumentConventions.DefaultGetCollectionName(entity.GetType()).ToLowerInvariant() + "/" : id.TrimEnd('|');
                id = db.NextId(prefix, prefix == id ? "" : "-A");
            }
            if (p != null && p.CanWrite && p.PropertyType == typeof(string)) p.SetValue(entity, id);
            byId[id] = entity;
            ids[entity] = id;
            deletes.Remove(id);
        }

        public T Load<T>(string id)
        {
            if (string.IsNullOrEmpty(id) || deletes.Contains(id)) return default;
            if (byId.TryGetValue(id, out var e)) return (T)e;
            Request();
            (string Collection, string Json) d;
            lock (db.Lock) { if (!db.Docs.TryGetValue(id, out d)) return default; }
            var obj = JsonConvert.DeserializeObject<T>(d.Json, Json);
            if (obj != null) { byId[id] = obj; ids[obj] = id; loaded[obj] = d; }
            return obj;
        }

        /// <summary>
        /// Each id that is not already tracked or deleted costs one request here, so a long id list
        /// can reach MaxNumberOfRequestsPerSession, while RavenDB loads the whole list in a single
        /// request.
        /// </summary>
        public Dictionary<string, T> Load<T>(IEnumerable<string> ids)
        {
            var r = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in ids) r[id] = Load<T>(id);
            return r;
        }

        public Raven.Client.Http.RequestExecutor RequestExecutor => new Raven.Client.Http.RequestExecutor(db);
        public Sparrow.Json.JsonOperationContext Context { get; } = new Sparrow.Json.JsonOperationContext();
        public IJsonConverter JsonConverter => new EntityToJson();

        private sealed class EntityToJson : IJsonConverter
        {
            // The entity as JSON with its @metadata @collection, ready for a PutDocumentCommand.
            public Sparrow.Json.BlittableJsonReaderObject ToBlittable(object entity, DocumentInfo documentInfo)
            {
                var o = Newtonsoft.Json.Linq.JObject.FromObject(entity);
                o["@metadata"] = new Newtonsoft.Json.Linq.JObject { ["@collection"] = documentInfo?.Collection ?? DocumentConventions.DefaultGetCollectionName(entity.GetType()) };
                return new Sparrow.Json.BlittableJsonReaderObject(o.ToString(Formatting.None));
            }
        }

        public void Delete(string id)
        {
            if (byId.TryGetValue(id, out var e)) { ids.Remove(e); byId.Remove(id); }
            deletes.Add(id);
        }

        public void Delete<T>(T entity)
        {
            if (entity is string s) { Delete(s); return; }
            if (!ids.TryGetValue(entity, out var id)) throw new InvalidOperationException($"{entity} is not associated with the session, cannot delete unknown entity instance");
            Delete(id);
        }

        public void SaveChanges()
        {
            Request();
            lock (db.Lock) {
                foreach (var id in deletes) { db.Docs.Remove(id); db.Series.Remove(id); db.Attachments.Remove(id); }
                foreach (var kv in byId) {
                    string json = JsonConvert.SerializeObject(kv.Value, Json);
                    if (!loaded.TryGetValue(kv.Value, out var was)) {
                        db.Docs[kv.Key] = (kv.Value is Newtonsoft.Json.Linq.JObject && db.Docs.TryGetValue(kv.Key, out var old) ? old.Collection
                            : DocumentConventions.DefaultGetCollectionName(kv.Value.GetType()), json);
                        continue;
                    }
                    // A loaded document keeps its collection and the stored properties its type lacks; written only when changed.
                    var stored = Parse(was.Json);
                    var merged = (Newtonsoft.Json.Linq.JObject)stored.DeepClone();
                    foreach (var p in Parse(json)) merged[p.Key] = p.Value;
                    if (!Newtonsoft.Json.Linq.JToken.DeepEquals(merged, stored))
                        db.Docs[kv.Key] = loaded[kv.Value] = (was.Collection, merged.ToString(Formatting.None));
                }
                foreach (var a in pending) a();
            }
            deletes.Clear();
            pending.Clear();
        }

        private static Newtonsoft.Json.Linq.JObject Parse(string json) =>
            JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        /// <summary>
        /// This stub ignores indexName and isMapReduce: it takes a snapshot of the saved documents
        /// whose collection matches and runs the LINQ in memory, while RavenDB turns the expression
        /// into RQL that an index answers on the server.
        /// </summary>
        public IQueryable<T> Query<T>(string indexName = null, string collectionName = null, bool isMapReduce = false)
        {
            Request();
            string coll = collectionName ?? DocumentConventions.DefaultGetCollectionName(typeof(T));
            List<KeyValuePair<string, (string Collection, string Json)>> docs;
            lock (db.Lock) docs = db.Docs.Where(d => d.Value.Collection.Equals(coll, StringComparison.OrdinalIgnoreCase)).ToList();
            var list = new List<T>();
            foreach (var d in docs) {
                if (deletes.Contains(d.Key)) continue;
                if (byId.TryGetValue(d.Key, out var e)) { list.Add((T)e); continue; }
                var obj = JsonConvert.DeserializeObject<T>(d.Value.Json, Json);
                byId[d.Key] = obj; ids[obj] = d.Key; loaded[obj] = d.Value; list.Add(obj);
            }
            return list.AsQueryable();
        }

        public string GetDocumentId(object entity) => entity != null && ids.TryGetValue(entity, out var id) ? id : null;

        private string IdOf(object entity) =>
            entity as string ?? GetDocumentId(entity) ?? throw new InvalidOperationException("Entity is not associated with the session");

        public ISessionDocumentTimeSeries TimeSeriesFor(string documentId, string name) => new SessionTimeSeries(this, documentId, name);
        public ISessionDocumentTimeSeries TimeSeriesFor(object entity, string name) => new SessionTimeSeries(this, IdOf(entity), name);

        public List<string> GetTimeSeriesFor<T>(T instance)
        {
            string id = IdOf(instance);
            lock (db.Lock) return db.Series.TryGetValue(id, out var s) ? s.Where(x => x.Value.Count > 0).Select(x => x.Key).OrderBy(x => x, StringComparer.Ordinal).ToList() : new List<string>();
        }

        public IRawDocumentQuery<T> RawQuery<T>(string query) { Request(); return new RawQuery<T>(db, query); }

        private sealed class SessionTimeSeries : ISessionDocumentTimeSeries
        {
            private readonly DocumentSession s; private readonly string id, name;
            public SessionTimeSeries(DocumentSession s, string id, string name) { this.s = s; this.id = id; this.name = name; }

            public void Append(DateTime timestamp, double value, string tag = null) => Append(timestamp, new[] { value }, tag);

            public void Append(DateTime timestamp, IEnumerable<double> values, string tag = null)
            {
                var e = new TimeSeriesEntry { Timestamp = timestamp, Values = values.ToArray(), Tag = tag };
                s.pending.Add(() => s.db.GetSeries(id, name, true)[timestamp] = e);
            }

            public TimeSeriesEntry[] Get(DateTime? from = null, DateTime? to = null, int start = 0, int pageSize = int.MaxValue)
            {
                s.Request();
                return s.db.Range(id, name, from, to).Skip(start).Take(pageSize).ToArray();
            }

            public void Delete(DateTime? from = null, DateTime? to = null) => s.pending.Add(() => {
                var ser = s.db.GetSeries(id, name, false);
                if (ser == null) return;
                foreach (var k in ser.Keys.Where(k => (from == null || k >= from) && (to == null || k <= to)).ToList()) ser.Remove(k);
            });

            public void Delete(DateTime at) => Delete(at, at);

            public IEnumerator<TimeSeriesEntry> Stream(DateTime? from = null, DateTime? to = null, TimeSpan? offset = null)
            {
                s.Request();
                return ((IEnumerable<TimeSeriesEntry>)s.db.Range(id, name, from, to)
                    .Select(e => { if (offset != null) e.Timestamp += offset.Value; return e; }).ToArray()).GetEnumerator();
            }
        }

        // Attachments: stored when SaveChanges runs, read from what is saved.
        public void Store(string documentId, string name, Stream stream, string contentType = null)
        {
            // The stream is copied at once, so the caller may close it before SaveChanges, while
            // RavenDB reads the stream only when SaveChanges runs, so there it must stay open
            // until then.
            var ms = new MemoryStream(); stream.CopyTo(ms);
            byte[] data = ms.ToArray();
            pending.Add(() => {
                if (!db.Attachments.TryGetValue(documentId, out var a)) db.Attachments[documentId] = a = new(StringComparer.OrdinalIgnoreCase);
                a[name] = (data, contentType ?? "");
            });
        }

        public void Store(object entity, string name, Stream stream, string contentType = null) => Store(IdOf(entity), name, stream, contentType);

        public AttachmentResult Get(string documentId, string name) => GetRange(documentId, name, null, null);
        public AttachmentResult Get(object entity, string name) => Get(IdOf(entity), name);
        public AttachmentResult GetRange(object entity, string name, long? from, long? to) => GetRange(IdOf(entity), name, from, to);

        public AttachmentResult GetRange(string documentId, string name, long? from, long? to)
        {
            Request();
            lock (db.Lock) {
                if (!db.Attachments.TryGetValue(documentId, out var a) || !a.TryGetValue(name, out var v)) return null;
                long f = from ?? 0, t = Math.Min(to ?? v.Data.Length - 1, v.Data.Length - 1);
                var part = f > t ? Array.Empty<byte>() : v.Data.Skip((int)f).Take((int)(t - f + 1)).ToArray();
                return new AttachmentResult(new MemoryStream(part, false),
                    new AttachmentDetails { Name = name, DocumentId = documentId, ContentType = v.ContentType, Size = v.Data.Length });
            }
        }

        public AttachmentName[] GetNames(object entity)
        {
            string id = IdOf(entity);
            lock (db.Lock) return db.Attachments.TryGetValue(id, out var a)
                ? a.Select(x => new AttachmentName { Name = x.Key, ContentType = x.Value.ContentType, Size = x.Value.Data.Length }).ToArray()
                : Array.Empty<AttachmentName>();
        }

        public bool Exists(string documentId, string name) { lock (db.Lock) return db.Attachments.TryGetValue(documentId, out var a) && a.ContainsKey(name); }

        public void Delete(string documentId, string name) => pending.Add(() => { if (db.Attachments.TryGetValue(documentId, out var a)) a.Remove(name); });
        public void Delete(object entity, string name) => Delete(IdOf(entity), name);

        /// <summary>
        /// Dispose does nothing in this stub, while RavenDB's session releases the JSON context and
        /// other resources it holds.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>
    /// Runs the RQL forms the library sends: "from C where id()==$docId select timeseries(from $name
    /// first|last N seconds|minutes|hours|days)" and "... select timeseries(from $name select count())".
    /// </summary>
    internal sealed class RawQuery<T> : IRawDocumentQuery<T>
    {
        private static readonly Regex Rql = new(@"^\s*from\s+(?<coll>\S+)\s+where\s+id\(\)\s*==\s*\$(?<idp>\w+)\s+select\s+timeseries\(\s*from\s+\$(?<np>\w+)\s+(?:(?<fl>first|last)\s+(?<n>\d+)\s+(?<unit>seconds?|minutes?|hours?|days?)|select\s+count\(\))\s*\)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly MemoryDatabase db; private readonly string query;
        private readonly Dictionary<string, object> parameters = new();
        public RawQuery(MemoryDatabase db, string query) { this.db = db; this.query = query; }

        public IRawDocumentQuery<T> AddParameter(string name, object value) { parameters[name] = value; return this; }

        public IEnumerator<T> GetEnumerator()
        {
            var m = Rql.Match(query);
            // Any other RQL, or a result type other than TimeSeriesRawResult, throws
            // NotSupportedException in this stub, while RavenDB sends any RQL to the server to
            // run.
            if (!m.Success || typeof(T) != typeof(TimeSeriesRawResult)) throw new NotSupportedException("Query form not supported by the in-process store: " + query);
            string id = parameters[m.Groups["idp"].Value]?.ToString(), name = parameters[m.Groups["np"].Value]?.ToString();
            lock (db.Lock) {
                if (!db.Docs.TryGetValue(id, out var doc) || !doc.Collection.Equals(m.Groups["coll"].Value, StringComparison.OrdinalIgnoreCase))
                    return Enumerable.Empty<T>().GetEnumerator();
            }
            var all = db.Range(id, name, null, null);
            var r = new TimeSeriesRawResult { Count = all.Length, Results = all };
            if (m.Groups["fl"].Success && all.Length > 0) {
                int n = int.Parse(m.Groups["n"].Value);
                string u = m.Groups["unit"].Value.ToLowerInvariant();
                TimeSpan span = u.StartsWith("second") ? TimeSpan.FromSeconds(n) : u.StartsWith("minute") ? TimeSpan.FromMinutes(n) : u.StartsWith("hour") ? TimeSpan.FromHours(n) : TimeSpan.FromDays(n);
                r.Results = m.Groups["fl"].Value.Equals("first", StringComparison.OrdinalIgnoreCase)
                    ? all.Where(e => e.Timestamp < all[0].Timestamp + span).ToArray()
                    : all.Where(e => e.Timestamp > all[^1].Timestamp - span).ToArray();
                r.Count = r.Results.Length;
            }
            return new List<T> { (T)(object)r }.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Raven.Client.Documents.Queries.TimeSeries
{
    public class TimeSeriesRawResult
    {
        public TimeSeriesEntry[] Results { get; set; }
        public long Count { get; set; }
    }
}

namespace Raven.Client.Documents.Operations.Attachments
{
    public class AttachmentName
    {
        public string Name { get; set; }
        public string Hash { get; set; }
        public string ContentType { get; set; }
        public long Size { get; set; }
    }

    public class AttachmentDetails : AttachmentName
    {
        public string ChangeVector { get; set; }
        public string DocumentId { get; set; }
    }

    public class AttachmentResult : IDisposable
    {
        public AttachmentResult(Stream stream, AttachmentDetails details) { Stream = stream; Details = details; }
        public Stream Stream { get; }
        public AttachmentDetails Details { get; }
        public void Dispose() => Stream?.Dispose();
    }
}
