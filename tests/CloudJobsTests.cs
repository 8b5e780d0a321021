/*
 * Runs the desktop cloud client against a node server started once per test collection on a free
 * loopback port. The server keeps its uploads and sessions in a temporary folder that the tests
 * also read and write directly. Each test makes a user through the fixture, so the client URL is
 * set before the user reads it. The tests cover login, upload and job listing, licence refusal,
 * and a measure download that is stored in a project and read back as a time history.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MiriLia.NsModules;
using MiriLia.NsUtility;
using NsUtility;
using MessagePack;
using Newtonsoft.Json;
using SoundSession = MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSession;
using SoundTimeMeasure = MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeMeasure;
using Workspace = MiriLia.NsModules.Model.GraphQLCodeGen.Types.Workspace;
using Xunit;

/// <summary>Starts stubs/cloud/server.js (node) on a free loopback port with an empty data folder.</summary>
public sealed class CloudServerFixture : IDisposable
{
    readonly Process server;
    public readonly string Url, Data;

    public CloudServerFixture()
    {
        // Walks up from the test output folder to the first folder that contains
        // stubs/cloud/server.js.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "cloud", "server.js"))) root = Path.GetDirectoryName(root)!;
        // Port 0 lets the OS choose a free port. The listener is then stopped so that node can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        // The server gets its data folder through --data; tests then check uploaded files there
        // and place session files there themselves.
        Data = Directory.CreateTempSubdirectory("mirilia-cloud").FullName;
        server = Process.Start(new ProcessStartInfo("node", $"\"{Path.Combine(root, "stubs", "cloud", "server.js")}\" --port {port} --data \"{Data}\"")
            { RedirectStandardOutput = true, UseShellExecute = false })!;
        // Blocks the constructor until that line arrives, so no test calls the server before it
        // accepts connections.
        server.StandardOutput.ReadLine(); // printed once listening
    }

    /// <summary>A user of the stand-in (the setting is read when the user is made).</summary>
    public NoiseStudioUser User()
    {
        // The variable is process-wide, and CloudTests sets it too. Both classes belong to the
        // Cloud collection, which xUnit runs one test at a time, so neither can redirect the other
        // mid-test.
        Environment.SetEnvironmentVariable("MIRILIA_CLOUD_URL", Url);
        return new NoiseStudioUser();
    }

    public void Dispose() { server.Kill(); server.Dispose(); }
}

/// <summary>
/// All classes marked Collection("Cloud") share one fixture instance and run sequentially,
/// including CloudTests, which never takes the fixture.
/// </summary>
[CollectionDefinition("Cloud")]
public class CloudCollection : ICollectionFixture<CloudServerFixture> { }

[Collection("Cloud")]
public class CloudJobsTests(CloudServerFixture cloud)
{
    [Fact]
    public void Login_AnyPasswordSignsIn_EmptyPasswordIsNotSent()
    {
        var user = cloud.User();
        // The server accepts any non-empty password. The login name is then used as both display
        // name and email, and the initials MR come from its two words.
        user.LoginSilent(0, "Mario Rossi", "pw");
        Assert.Equal(("Mario Rossi", "Mario Rossi", "MR"), (user.LoginName, user.EMail, user.Initials));
        Assert.False(user.License.EnabledModules.Ens);
        var refused = cloud.User();
        refused.LoginSilent(0, "mario", "");
        // An empty password leaves the token empty and gives the generic outcome.
        Assert.Equal(("", EsitoLogin.Generico), (refused.Token, refused.Esito));
    }

    [Fact]
    public async Task UploadThenJobs_StoresFileAndListsItsJob()
    {
        var user = cloud.User();
        user.LoginSilent(0, "mario", "pw");
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "misura1.txt");
        File.WriteAllText(file, "device: test\n\ntimestamp;LAeq\n0;60\n");
        var conn = new NoiseStudioConnection(user);
        // The server numbers jobs in order, so a second upload of the same file gets a new job,
        // job2, rather than replacing job1.
        Assert.Equal("job1", conn.UploadFile(file, "ws-up", user.Token));
        // The stored copy sits under the workspace's uploads folder, with the job id as a prefix
        // to the original name.
        Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(cloud.Data, "ws-up", "uploads", "job1_misura1.txt")));
        Assert.Equal("job2", conn.UploadFile(file, "ws-up", user.Token));
        var jobs = await conn.GetWorkspaceJobs("ws-up");
        // The listing returns both jobs in upload order, each with its original file name.
        Assert.Equal(new[] { ("job1", "misura1.txt"), ("job2", "misura1.txt") }, jobs.Select(j => (j.id, j.originalFilename)));
    }

    [Fact]
    public void Licence_ActivateIsRefused_NoModuleEnabled_DeactivateRuns()
    {
        var user = cloud.User();
        user.LoginSilent(0, "mario", "pw");
        // Activation returns null and sets Esito to Error, and no module ends up enabled.
        // Deactivate then empties ActivateToken.
        Assert.Null(user.ActivateLicense("LICENSE_CODE", MachineIdentification.GetMachineIdentifier()));
        Assert.Equal(EsitoLogin.Error, user.Esito);
        Assert.False(user.License.EnabledModules.Ens || user.License.EnabledModules.Sis);
        user.Deactivate();
        Assert.Equal("", user.ActivateToken);
    }
    [Fact]
    public void Download_MeasureIntoStore_TimeHistoryReadBack()
    {
        // Three LAeq values a second, in Pascal as the cloud sends them: 0.02 Pa = 60 dB, 0.2 Pa = 80 dB, 2 Pa = 100 dB.
        long t0 = 1704103200000; // 2024-01-01 10:00:00 UTC
        // Each sample is a map of a millisecond timestamp and data keyed by the measure id, one
        // second apart. The array is MessagePack-encoded and then sent as base64 in the values
        // field.
        var values = MessagePackSerializer.Serialize(new[] { 0.02, 0.2, 2.0 }.Select((pa, i) => new Dictionary<string, object> { ["timestamp"] = t0 + 1000 * i, ["data"] = new Dictionary<string, double> { ["m1"] = pa } }).ToArray());
        var measure = new { id = "m1", kind = NoiseStudioConnection.SoundTimeSingleMeasure, config = new[] { new { measureId = "m1", label = "LAeq", pond = "A", period = 1000 } }, pointLimit = 1000, totalValues = 3, values = Convert.ToBase64String(values) };
        Directory.CreateDirectory(Path.Combine(cloud.Data, "ws-dl", "sessions"));
        // The session file is written straight into the server's data folder for workspace ws-dl,
        // so the server can serve it on download.
        File.WriteAllText(Path.Combine(cloud.Data, "ws-dl", "sessions", "s1.json"), JsonConvert.SerializeObject(new { id = "s1", name = "misura", attachments = new object[0], timeSingleMeasures = new[] { measure } }));

        var user = cloud.User();
        user.LoginSilent(0, "mario", "pw");
        var start = DateTime.UnixEpoch.AddMilliseconds(t0);
        var session = new SoundSession { id = "s1", name = "misura" };
        // The window from start to start plus 3 s covers exactly the three samples.
        var conn = new NoiseStudioConnection(user)
        {
            SelectedWorkspace = new Workspace { id = "ws-dl", name = "ws-dl" }, SelectedSession = session,
            DateStart = start, DateEnd = start.AddSeconds(3), DurataComplessiva = TimeSpan.FromSeconds(3), FirstMeasureTs = start,
        };
        // A JSON round trip turns the anonymous measure into the typed SoundTimeMeasure that the
        // download takes.
        var category = JsonConvert.DeserializeObject<SoundTimeMeasure>(JsonConvert.SerializeObject(measure))!;
        Assert.True(conn.DownloadMisura(category, 0, session));
        // The download finishes in the background, and the test waits up to 30 s for the
        // completion signal.
        Assert.True(conn.SoundSessionDownloaded.WaitOne(TimeSpan.FromSeconds(30)));

        var dl5 = conn.Misurazioni.Values.Single();
        // Saving the downloaded Dl5 into a new project and loading it back checks that the measure
        // reaches the store, not just memory.
        var idProgetto = ProjectManager.NewProject(new MiriLia.NsModules.Db.Project { Name = "cloud" }, new List<Dl5> { dl5 });
        var misura = ProjectManager.LoadProject(idProgetto).Documents.Single().SingleMeasures.Single();
        var serie = MiriLia.NsModules.Db.TimeSerie.GetTimeHistoryByDocId4(misura.Id, "LAeq", 1000);
        // The values match 20·log10(p / 20 µPa); for example, 0.2 Pa gives 20·log10(10000) = 80
        // dB, rounded to one decimal.
        Assert.Equal(new[] { 60.0, 80.0, 100.0 }, serie.Values.Select(v => Math.Round(v[0], 1)));
    }
}
