// In-process stand-in for the RavenDB 5 client: a document store kept in memory, databases shared
// by the stores of one url, documents held as JSON by id per collection (loads return copies),
// time series and attachments per document.
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Raven.Client.Documents;
using Raven.Client.Documents.Conventions;
using Raven.Client.Documents.Operations;
using Raven.Client.Documents.Session;
using Raven.Client.Documents.Session.TimeSeries;

namespace Raven.Client.Http
{
    public partial class RequestExecutor
    {
        /// <summary>Kept for callers; no network is used by this stand-in.</summary>
        public static event RemoteCertificateValidationCallback RemoteCertificateValidationCallback;
        internal static bool HasCallback => RemoteCertificateValidationCallback != null;
    }
}

namespace Raven.Client.Documents.Conventions
{
    public class DocumentConventions
    {
        public int MaxNumberOfRequestsPerSession { get; set; } = 30;
        /// <summary>
        /// This stub never reads UseOptimisticConcurrency, so SaveChanges overwrites documents that
        /// changed since they were loaded and never throws ConcurrencyException, unlike RavenDB,
        /// which rejects such a save when this option is on.
        /// </summary>
        public bool UseOptimisticConcurrency { get; set; }
        /// <summary>Collection name of a type: its name plus "s", as the server default.</summary>
        public static string DefaultGetCollectionName(Type t) => t.Name.EndsWith("s") ? t.Name : t.Name + "s";
    }
}

namespace Raven.Client.Documents.Session.TimeSeries
{
    public class TimeSeriesEntry
    {
        public DateTime Timestamp { get; set; }
        public double[] Values { get; set; }
        public string Tag { get; set; }
        public bool IsRollup { get; set; }
        [JsonIgnore]
        public double Value { get => Values?.Length > 0 ? Values[0] : 0; set => Values = new[] { value }; }
    }
}

namespace Raven.Client.Documents
{
    /// <summary>The data of one database: documents, time series and attachments.</summary>
    internal class MemoryDatabase
    {
        internal readonly object Lock = new();
        internal readonly Dictionary<string, (string Collection, string Json)> Docs = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, Dictionary<string, SortedDictionary<DateTime, TimeSeriesEntry>>> Series = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, Dictionary<string, (byte[] Data, string ContentType)>> Attachments = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, long> Counters = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, string> Settings = new();
        internal long RecordEtag;

        /// <summary>The next id of a prefix ("projects/" gives "projects/1" + suffix, then 2 …).</summary>
        internal string NextId(string prefix, string suffix)
        {
            lock (Lock) { Counters.TryGetValue(prefix, out long n); Counters[prefix] = ++n; return prefix + n + suffix; }
        }

        internal SortedDictionary<DateTime, TimeSeriesEntry> GetSeries(string docId, string name, bool create)
        {
            if (!Series.TryGetValue(docId, out var byName)) {
                if (!create) return null;
                Series[docId] = byName = new Dictionary<string, SortedDictionary<DateTime, TimeSeriesEntry>>(StringComparer.OrdinalIgnoreCase);
            }
            if (!byName.TryGetValue(name, out var s) && create)
                byName[name] = s = new SortedDictionary<DateTime, TimeSeriesEntry>();
            return s;
        }

        internal TimeSeriesEntry[] Range(string docId, string name, DateTime? from, DateTime? to)
        {
            lock (Lock) {
                var s = GetSeries(docId, name, false);
                if (s == null) return Array.Empty<TimeSeriesEntry>();
                return s.Values.Where(e => (from == null || e.Timestamp >= from) && (to == null || e.Timestamp <= to))
                    .Select(Copy).ToArray();
            }
        }

        internal static TimeSeriesEntry Copy(TimeSeriesEntry e) =>
            new TimeSeriesEntry { Timestamp = e.Timestamp, Values = (double[])e.Values?.Clone(), Tag = e.Tag, IsRollup = e.IsRollup };
    }

    public interface IDocumentStore : IDisposable
    {
        string[] Urls { get; }
        string Database { get; set; }
        DocumentConventions Conventions { get; }
        X509Certificate2 Certificate { get; }
        IDocumentStore Initialize();
        IDocumentSession OpenSession();
        IDocumentSession OpenSession(string database);
        IDocumentSession OpenSession(SessionOptions options);
        OperationExecutor Operations { get; }
        MaintenanceOperationExecutor Maintenance { get; }
        Raven.Client.Documents.BulkInsert.BulkInsertOperation BulkInsert(string database = null);
    }

    public partial class DocumentStore : IDocumentStore
    {
        // Databases belong to the server a url names: stores opened on the same url share them.
        private static readonly Dictionary<string, Dictionary<string, MemoryDatabase>> servers = new(StringComparer.OrdinalIgnoreCase);
        private bool initialized;

        public string[] Urls { get; set; } = Array.Empty<string>();
        public string Database { get; set; }
        public DocumentConventions Conventions { get; set; } = new DocumentConventions();
        public X509Certificate2 Certificate { get; set; }
        public OperationExecutor Operations => new OperationExecutor(GetDatabase(Database));
        public MaintenanceOperationExecutor Maintenance => new MaintenanceOperationExecutor(this);

        /// <summary>Checks the urls are well formed; the data lives in this process.</summary>
        public IDocumentStore Initialize()
        {
            foreach (var u in Urls ?? Array.Empty<string>())
                if (!Uri.TryCreate(u, UriKind.Absolute, out _)) throw new ArgumentException($"Invalid url: {u}");
            initialized = true;
            return this;
        }

        internal MemoryDatabase GetDatabase(string name)
        {
            if (!initialized) throw new InvalidOperationException("You cannot open a session or access the database commands before initializing the document store.");
            name ??= Database ?? "";
            lock (servers) {
                // An unknown name silently creates an empty database on first use, unlike RavenDB,
                // which throws DatabaseDoesNotExistException for a database that was never
                // created.
                if (!Databases.TryGetValue(name, out var db)) Databases[name] = db = new MemoryDatabase();
                return db;
            }
        }

        private Dictionary<string, MemoryDatabase> Databases
        {
            get {
                string url = (Urls?.FirstOrDefault() ?? "").TrimEnd('/');
                lock (servers) return servers.TryGetValue(url, out var d) ? d : servers[url] = new(StringComparer.OrdinalIgnoreCase);
            }
        }

        internal IEnumerable<string> DatabaseNames { get { lock (servers) return Databases.Keys.ToList(); } }

        public IDocumentSession OpenSession() => OpenSession(new SessionOptions());
        public IDocumentSession OpenSession(string database) => OpenSession(new SessionOptions { Database = database });
        public IDocumentSession OpenSession(SessionOptions options) =>
            new DocumentSession(this, GetDatabase(options?.Database ?? Database), Conventions);

        /// <summary>
        /// Dispose does nothing in this stub, and the databases stay in the static map for later
        /// stores on the same url, while RavenDB's store releases its request executors and
        /// connections when disposed.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Raven.Client.Documents.Operations
{
    public interface IOperation<TResult> { internal TResult Execute(MemoryDatabase db); }

    public class OperationExecutor
    {
        private readonly MemoryDatabase db;
        internal OperationExecutor(MemoryDatabase db) { this.db = db; }
        public TResult Send<TResult>(IOperation<TResult> operation) => operation.Execute(db);
    }

    public class MaintenanceOperationExecutor
    {
        internal readonly DocumentStore Store;
        internal MaintenanceOperationExecutor(DocumentStore store) { Store = store; }
        public ServerOperationExecutor Server => new ServerOperationExecutor(Store);
    }

    public class ServerOperationExecutor
    {
        internal readonly DocumentStore Store;
        internal ServerOperationExecutor(DocumentStore store) { Store = store; }
        public TResult Send<TResult>(Raven.Client.ServerWide.Operations.IServerOperation<TResult> operation) => operation.Execute(Store);
    }
}

namespace Raven.Client.ServerWide.Operations
{
    public interface IServerOperation<TResult> { internal TResult Execute(DocumentStore store); }

    public class BuildNumber
    {
        public string ProductVersion { get; set; }
        public int BuildVersion { get; set; }
        public string CommitHash { get; set; }
        public string FullVersion { get; set; }
    }

    /// <summary>Version of this stand-in, reported as a 5.x server.</summary>
    public class GetBuildNumberOperation : IServerOperation<BuildNumber>
    {
        BuildNumber IServerOperation<BuildNumber>.Execute(DocumentStore store) =>
            new BuildNumber { ProductVersion = "5.4", BuildVersion = 54000, FullVersion = "5.4.0", CommitHash = "inprocess" };
    }

    public class GetDatabaseNamesOperation : IServerOperation<string[]>
    {
        private readonly int start, pageSize;
        public GetDatabaseNamesOperation(int start, int pageSize) { this.start = start; this.pageSize = pageSize; }
        string[] IServerOperation<string[]>.Execute(DocumentStore store) => store.DatabaseNames.Skip(start).Take(pageSize).ToArray();
    }
}
