/*
 * Tests the cloud client's GraphQL call, password login and licence activation against an
 * in-process HTTP listener that answers from a function chosen by each test. The listener records
 * the path, Authorization header and body of every request so the tests can check what was sent.
 * Login answers carry a JWT built in the test, from which the client reads the user's name, email
 * and modules.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using NsUtility;
using Xunit;

[Collection("Cloud")]
public class CloudTests
{
    /// <summary>Loopback endpoint standing in for the cloud: answers each request from the test's function.</summary>
    sealed class Loopback : IDisposable
    {
        readonly HttpListener listener = new();
        public readonly string Url;
        /// <summary>
        /// Filled by the background loop while the test reads it, hence the lock on each add.
        /// </summary>
        public readonly List<(string Path, string Auth, string Body)> Requests = new();

        public Loopback(Func<string, string, (int Status, string Json)> answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // Points every client made after this at the loopback; this is process-wide, so it
            // holds only while tests in the collection run one at a time.
            Environment.SetEnvironmentVariable("MIRILIA_CLOUD_URL", Url);
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once Dispose closes the listener, and that ends the
                    // loop.
                    try { ctx = await listener.GetContextAsync(); } catch { return; }
                    // The body is read in full before answering, so the answer function can match
                    // on its content.
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    lock (Requests) Requests.Add((ctx.Request.Url!.AbsolutePath, ctx.Request.Headers["Authorization"] ?? "", body));
                    var (status, json) = answer(ctx.Request.Url.AbsolutePath, body);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(json));
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// The token is built without signing credentials. The empty module list in
    /// softwareApplications is what leaves every module disabled after login.
    /// </summary>
    static string Jwt(string name, string email, string roles) => new JwtSecurityTokenHandler().WriteToken(
        new JwtSecurityToken(new JwtHeader(), new JwtPayload
        {
            ["displayName"] = name, ["email"] = email, ["roles"] = roles,
            ["softwareApplications"] = "[{\"name\":\"noise-studio-desktop\",\"modules\":[]}]"
        }));

    // OAuth password grant: a token for password "secret", refusal otherwise; the licence service always refuses.
    static (int, string) Cloud(string path, string body) => path switch
    {
        "/oauth/token" when body.Contains("password=secret") => (200, "{\"access_token\":\"" + Jwt("Mario Rossi", "mario@example.org", "[\"user\"]") + "\"}"),
        "/oauth/token" => (401, "{\"error\":\"invalid_grant\"}"),
        _ => (403, "{\"message\":\"licence refused\"}")
    };

    [Fact]
    public async Task SendGraphQLQuery_PostsQueryWithBearer_ReadsTypedResponse()
    {
        using var cloud = new Loopback((_, _) => (200,
            "{\"data\":{\"viewer\":{\"workspace\":{\"soundSessionsConvertJobs\":[{\"id\":\"j1\",\"originalFilename\":\"a.dl5\",\"kind\":\"convert\"}]}}}}"));
        var res = await MiriLia.NsUtility.GraphQL.SendGraphQLQuery<Query>("{viewer{workspace(id:\"w1\"){soundSessionsConvertJobs {id originalFilename kind }}}}", cloud.Url + "/graphql", "tok");
        var job = Assert.Single(res.Data.viewer.workspace.soundSessionsConvertJobs);
        Assert.Equal(("j1", "a.dl5"), (job.id, job.originalFilename));
        // The bearer header and the query text in the single request show how the client sent the
        // call.
        Assert.Equal("Bearer tok", cloud.Requests[0].Auth);
        Assert.Contains("soundSessionsConvertJobs", cloud.Requests[0].Body);
    }

    [Fact]
    public void LoginSilent_PasswordGrant_ReadsUserFromToken()
    {
        using var cloud = new Loopback(Cloud);
        var user = new NoiseStudioUser();
        user.LoginSilent(0, "mario", "secret");
        Assert.Equal(("Mario Rossi", "mario@example.org", "MR"), (user.LoginName, user.EMail, user.Initials));
        Assert.False(user.License.EnabledModules.Ens);
        // The client id and secret, joined by a colon and base64-encoded, are sent as HTTP Basic
        // on the token request.
        Assert.Equal(("/oauth/token", "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("STAGING_CLIENT_ID:STAGING_CLIENT_SECRET"))),
            (cloud.Requests[0].Path, cloud.Requests[0].Auth));
    }

    [Fact]
    public void WrongPasswordAndLicenceActivation_AreRefused()
    {
        using var cloud = new Loopback(Cloud);
        var user = new NoiseStudioUser();
        user.LoginSilent(0, "mario", "wrong");
        // The 401 leaves the token empty, and nothing else is read from the answer.
        Assert.Equal("", user.Token);
        Assert.Null(user.ActivateLicense("LICENSE_CODE", "machine-1"));
        Assert.Equal(EsitoLogin.Error, user.Esito);
        Assert.False(user.License.EnabledModules.Sis);
        // Index 1 is used because request 0 was the refused token call. The licence code travels
        // in the path, and the 403 answer leads to Esito being Error.
        Assert.Equal("/api/v1/license-codes/activate/LICENSE_CODE", cloud.Requests[1].Path);
    }
}
