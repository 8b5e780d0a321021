/*
 * Tests license storage against the test database named by SessionBase.DbName. Records are written
 * and read through LicenseDB, and LicenceRecords reads the raw collection to see what was really
 * stored.
 */
using MiriLia.NsModules;
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using Newtonsoft.Json.Linq;
using Raven.Client.Documents.Commands;
using Raven.Client.Documents.Session;
using Xunit;

public class TimeSerieTests
{
    static List<JObject> LicenceRecords(string user)
    {
        using var s = DocumentStoreHolder.Store.OpenSession(new SessionOptions { Database = SessionBase.DbName });
        // The whole collection is loaded as raw JSON, then filtered by user name in memory.
        return s.Query<JObject>(collectionName: LicenseDB.LICENSEDB_COLLECTION_NAME).ToList()
            .Where(j => j[LicenseDB.USERNAME_FIELD]?.ToString() == user).ToList();
    }

    [Fact]
    public void SaveLicense_WithoutReadableKey_BindsMachineButStoresNothing_AndReadRefuses()
    {
        var lic = new LicenseDB { Login = "ts-user1" };
        // Even when nothing is stored, saving binds the license object to this machine's
        // identifier.
        LicenseDB.SaveLicense(lic);
        Assert.Equal(MachineIdentification.GetMachineIdentifier(), lic.MachineId);
        Assert.Empty(LicenceRecords("ts-user1"));
        Assert.Empty(LicenseDB.ReadLicense("ts-user1", lic.MachineId, "MOD"));
    }

    [Fact]
    public void StoredRecord_NotDecryptable_IsRefused_AndMonoUtenteLeavesItUnchanged()
    {
        string machine = MachineIdentification.GetMachineIdentifier();
        using (var s = DocumentStoreHolder.Store.OpenSession(new SessionOptions { Database = SessionBase.DbName }))
        {
            // The record is written directly, bypassing LicenseDB, with content that cannot be
            // decrypted.
            var json = s.Advanced.JsonConverter.ToBlittable(new { UserName = "ts-user2", Content = "not-a-licence", MachineId = machine },
                new DocumentInfo { Collection = LicenseDB.LICENSEDB_COLLECTION_NAME });
            // An id ending in "/" under the collection name leaves the id for the server to
            // assign.
            s.Advanced.RequestExecutor.Execute(new PutDocumentCommand(new Raven.Client.Documents.Conventions.DocumentConventions(),
                LicenseDB.LICENSEDB_COLLECTION_NAME + "/", null, json), s.Advanced.Context);
        }
        Assert.Single(LicenceRecords("ts-user2"));
        // The unreadable record is refused both for its own machine and for another one.
        Assert.Empty(LicenseDB.ReadLicense("ts-user2", machine, "MOD"));
        Assert.Empty(LicenseDB.ReadLicense("ts-user2", "other-machine", "MOD"));

        // Switching to single-user mode leaves the unreadable content untouched.
        new LicenseDB().ModalitàMonoutente(true);
        Assert.Equal("not-a-licence", LicenceRecords("ts-user2").Single()[LicenseDB.CONTENT_FIELD]?.ToString());
    }
}
