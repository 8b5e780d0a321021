/*
 * Round-trips one document and its time series through a store made by
 * DocumentStoreHolder.CreateStore, writing in one session and reading in a second one.
 */
using MiriLia.NsModules;
using Raven.Client.Documents.Session;
using Xunit;

public class RavenStoreTests
{
    // Store url setting: this machine only (the store runs in-process, nothing listens there).
    static readonly string StoreUrl = Environment.GetEnvironmentVariable("MIRILIA_DB_URL") ?? "http://127.0.0.1:8080";

    public class Doc { public string Id { get; set; } public string Name { get; set; } }

    [Fact]
    public void CreateStore_StoresDocumentAndTimeSeries_ReadBackAsCopies()
    {
        var store = DocumentStoreHolder.CreateStore(StoreUrl);
        var t0 = new DateTime(2024, 1, 1, 12, 0, 0);
        var doc = new Doc { Name = "misura" };
        // Document and entries are saved together by one SaveChanges.
        using (IDocumentSession s = store.OpenSession()) {
            s.Store(doc);
            s.TimeSeriesFor(doc, "Leq").Append(t0, 60.5);
            s.TimeSeriesFor(doc, "Leq").Append(t0.AddSeconds(1), 61.5);
            s.SaveChanges();
        }
        // A fresh session does not reuse the first session's cached entity, so Load builds a new
        // instance.
        using (IDocumentSession s = store.OpenSession()) {
            var loaded = s.Load<Doc>(doc.Id);
            Assert.NotSame(doc, loaded);
            Assert.Equal("misura", loaded.Name);
            // A null end bound reads to the end of the series. Starting at t0 + 1 s leaves only
            // the second entry.
            var entries = s.TimeSeriesFor(doc.Id, "Leq").Get(t0.AddSeconds(1), null);
            Assert.Equal(61.5, Assert.Single(entries).Value);
            // The loaded copy reports the series name that was attached to the original.
            Assert.Equal(new[] { "Leq" }, s.Advanced.GetTimeSeriesFor(loaded));
        }
    }
}
