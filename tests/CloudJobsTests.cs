using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MiriLia.NsModules;
using MiriLia.NsUtility;
using NsUtility;
using Xunit;

/// <summary>Starts stubs/cloud/server.js (node) on a free loopback port with an empty data folder.</summary>
public sealed class CloudServerFixture : IDisposable
{
    readonly Process server;
    public readonly string Url, Data;

    public CloudServerFixture()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "cloud", "server.js"))) root = Path.GetDirectoryName(root)!;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        Data = Directory.CreateTempSubdirectory("mirilia-cloud").FullName;
        server = Process.Start(new ProcessStartInfo("node", $"\"{Path.Combine(root, "stubs", "cloud", "server.js")}\" --port {port} --data \"{Data}\"")
            { RedirectStandardOutput = true, UseShellExecute = false })!;
        server.StandardOutput.ReadLine(); // printed once listening
    }

    /// <summary>A user of the stand-in (the setting is read when the user is made).</summary>
    public NoiseStudioUser User()
    {
        Environment.SetEnvironmentVariable("MIRILIA_CLOUD_URL", Url);
        return new NoiseStudioUser();
    }

    public void Dispose() { server.Kill(); server.Dispose(); }
}

[CollectionDefinition("Cloud")]
public class CloudCollection : ICollectionFixture<CloudServerFixture> { }

[Collection("Cloud")]
public class CloudJobsTests(CloudServerFixture cloud)
{
    [Fact]
    public void Login_AnyPasswordSignsIn_EmptyPasswordIsNotSent()
    {
        var user = cloud.User();
        user.LoginSilent(0, "Mario Rossi", "pw");
        Assert.Equal(("Mario Rossi", "Mario Rossi", "MR"), (user.LoginName, user.EMail, user.Initials));
        Assert.False(user.License.EnabledModules.Ens);
        var refused = cloud.User();
        refused.LoginSilent(0, "mario", "");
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
        Assert.Equal("job1", conn.UploadFile(file, "ws-up", user.Token));
        Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(cloud.Data, "ws-up", "uploads", "job1_misura1.txt")));
        Assert.Equal("job2", conn.UploadFile(file, "ws-up", user.Token));
        var jobs = await conn.GetWorkspaceJobs("ws-up");
        Assert.Equal(new[] { ("job1", "misura1.txt"), ("job2", "misura1.txt") }, jobs.Select(j => (j.id, j.originalFilename)));
    }

    [Fact]
    public void Licence_ActivateIsRefused_NoModuleEnabled_DeactivateRuns()
    {
        var user = cloud.User();
        user.LoginSilent(0, "mario", "pw");
        Assert.Null(user.ActivateLicense("LICENSE_CODE", MachineIdentification.GetMachineIdentifier()));
        Assert.Equal(EsitoLogin.Error, user.Esito);
        Assert.False(user.License.EnabledModules.Ens || user.License.EnabledModules.Sis);
        user.Deactivate();
        Assert.Equal("", user.ActivateToken);
    }
}
