/*
 * Signs a user in to one of the cloud servers in CLIENTS, then activates or deactivates a license
 * for a machine, keeping the results in the instance's public state. LoginSilent picks the server,
 * exchanges the user's credentials (given or read from the encrypted store) for a JWT, and reads
 * the user's name, email and roles from it. ActivateLicense and Deactivate reuse the CloudServer
 * chosen by LoginSilent, so LoginSilent should run first; otherwise server 0 is used. Esito
 * records the outcome of the last step, and ActivateToken, kept from a successful activation, is
 * the bearer credential that Deactivate sends.
 */
using MiriLia.NsUtility;
using MathNet.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Claims;

namespace NsUtility;

public class NoiseStudioUser : BaseLogged
{
    #region Statics
    public const string APPLICATION = "MiriLia.NsModules.exe";
    #endregion
    #region Properties

    #region Properties OAuth2
    /// <summary>
    /// Holds the OAuth2 client credentials and the three endpoints of one cloud server; every URL
    /// is rewritten through Local at construction.
    /// </summary>
    public class ClientConstants
    {
        public string Id { get; private set; }
        public string Secret { get; private set; }
        public string Url { get; private set; }
        public string UrlLogin { get; private set; }
        public string UrlLicense { get; private set; }
        /// <summary>
        /// The login URL is the third parameter and the GraphQL URL the fourth, the reverse of the
        /// property order, so CLIENTS passes the token endpoint second among the URLs.
        /// </summary>
        public ClientConstants(string id, string secret, string urlLogin, string url, string urlLicense)
        {
            Id = id;
            Secret = secret;
            Url = Local(url);
            UrlLogin = Local(urlLogin);
            UrlLicense = Local(urlLicense);
        }
        // The cloud host is the MIRILIA_CLOUD_URL setting (default: this machine); the path is kept.
        private static string Local(string url) => string.IsNullOrEmpty(url) ? url :
            (Environment.GetEnvironmentVariable("MIRILIA_CLOUD_URL") ?? "http://127.0.0.1:8765").TrimEnd('/') + new Uri(url).AbsolutePath;
    }
    /// <summary>
    /// Set from CLIENTS by LoginSilent and again by each cloud call, always to the entry at
    /// CloudServer.
    /// </summary>
    public ClientConstants Client { get; set; }

    /// <summary>
    /// Indexed by the cloudServer argument of LoginSilent, so valid values are 0 to 2. The third
    /// entry has an empty license URL, which Local returns unchanged.
    /// </summary>
    public ClientConstants[] CLIENTS= [
        new ClientConstants("STAGING_CLIENT_ID", "STAGING_CLIENT_SECRET", 
            "https://staging-login.example/oauth/token", 
            "https://staging-noise-studio-api.example/graphql", 
            "https://staging-license.example/api/v1/license-codes"),
        new ClientConstants("CLIENT_ID", "CLIENT_SECRET", 
            "https://login.example/oauth/token", 
            "https://graphql.example/graphql", 
            "https://license.example/api/v1/license-codes"),
        new ClientConstants("CLIENT_ID", "CLIENT_SECRET", 
            "https://legacy-login.example/oauth/token", 
            "https://203.0.113.10/graphql", 
            "")];
    #endregion

    public string LoginName { get; set; } = string.Empty;
    /// <summary>
    /// Access token from the last successful login; reset to empty when the server's reply has no
    /// access_token.
    /// </summary>
    public string Token { get; private set; } = string.Empty;
    /// <summary>
    /// License token from the last Created activation; Deactivate sends it as the bearer
    /// credential.
    /// </summary>
    public string ActivateToken { get; private set; } = string.Empty;
    public string EMail { get; set; } = string.Empty;
    public License License = new License();
    public LoginType LoginType { get; set; } = LoginType.Secondario;
    public string UserName { get; set; } = string.Empty;
    /// <summary>
    /// Takes the first character of LoginName and the character after its first space, upper-cased.
    /// For example "alpha beta" gives "AB". "alpha " gives "A", because nothing follows the space.
    /// An empty name gives "".
    /// </summary>
    public string Initials
    {
        get
        {
            string res = String.Empty;
            if (!string.IsNullOrEmpty(LoginName))
            {
                res = LoginName.First().ToString();
                int index = LoginName.IndexOf(' ');
                // index > 0 skips a leading space, and index + 1 < Length skips a trailing one.
                if ((index > 0) && ((index + 1) < LoginName.Length))
                    res += LoginName[index + 1];
            }

            return res.ToUpper();
        }
    }
    public int TimeRemaining { get; set; } = -1;
    public EsitoLogin Esito { get; set; }
    public bool IsMonoUtente { get; set; }
    /// <summary>
    /// Only LoginSilent sets this; CallCloudActivate and CallCloudDeactivate read it to choose
    /// their server.
    /// </summary>
    public int CloudServer { get; private set; }
    public string AuthenticationString {  get; set; } = string.Empty;
    #endregion

    #region Methods

    /// <summary>
    /// Any exception, including an out-of-range cloudServer, is logged and rethrown after License
    /// is set to null.
    /// </summary>
    public void LoginSilent(int cloudServer = 0, string login = "", string password = "")
    {
        log.Debug("Begin");

        try
        {
            CloudServer = cloudServer;
            // Clears enabled modules from any earlier session before the new server is chosen.
            License?.EnabledModules.Clear();
            Client = CLIENTS[cloudServer];
            string urlLogin = CLIENTS[cloudServer].UrlLogin;
            string temp = Client.Id + ":" + Client.Secret;
            // Basic credentials are Base64 of "Id:Secret" in ASCII; for example Id "a" and Secret
            // "b" give "a:b", which encodes to "YTpi".
            AuthenticationString = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(temp));
            var client = new RestClient(urlLogin);
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            password = GetPassword(password);
            // An explicit login wins. Otherwise the login saved in the encrypted store is used,
            // and a missing one becomes empty. The password is resolved the same way by
            // GetPassword.
            UserName = !string.IsNullOrEmpty(login) ? login : GetLogin(login) ?? string.Empty;
            // With no user name or no password, no request is built, and Esito and Token keep
            // their previous values.
            if (!string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(password))
            {
                request.AddHeader("Authorization", "Basic " + AuthenticationString);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddParameter("username", UserName);
                request.AddParameter("grant_type", "password");
                request.AddParameter("password", password);
                // A null License also takes the offline branch. A failed earlier login leaves
                // License null, so later calls on this instance stay offline.
                if (Facility.InternetIsAvailable() && License != null)
                {
                    IRestResponse response = client.Execute(request);
                    // The token endpoint's JSON reply is read as a flat string map; only
                    // access_token is used.
                    Dictionary<string, string>? responseDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
                    if ((responseDictionary != null) && responseDictionary.ContainsKey("access_token"))
                    {
                        Token = responseDictionary["access_token"];
                        JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                        JwtSecurityToken tokenS = tokenHandler.ReadJwtToken(Token);
                        // The payload indexer throws if displayName or email is missing, which
                        // ends the login through the catch below.
                        LoginName = tokenS.Payload["displayName"].ToString() ?? string.Empty;
                        EMail = tokenS.Payload["email"].ToString() ?? string.Empty;
                        if (!tokenS.Payload.ContainsKey("roles"))
                            throw new MissingFieldException("Payload", "roles");
                        string roles = tokenS.Payload["roles"].ToString();
                        if (string.IsNullOrEmpty(roles))
                            throw new MissingFieldException("Payload", "roles");
                        // The roles claim arrives as text holding a JSON array, so it is parsed a
                        // second time to get the role list.
                        JArray? dynRoles = Newtonsoft.Json.JsonConvert.DeserializeObject(roles) as JArray;
                        if (dynRoles is not JArray) throw new InvalidDataException("Roles not found");
                        // The ADMIN match ignores case; an admin gets License.Admin() and skips
                        // the software-application checks.
                        if (dynRoles?.Select(r => r.ToString()).FirstOrDefault(r => r.ToUpper() == "ADMIN") != null)
                        {
                            Log.Debug("Admin");
                            License.Admin();
                        }
                        else
                        {
                            string dynSoftwares = tokenS.Payload["softwareApplications"].ToString();
                            if (string.IsNullOrEmpty(dynSoftwares))
                                throw new MissingFieldException("Payload", "softwareApplications");
                            JArray? dynSoftwareApplications = Newtonsoft.Json.JsonConvert.DeserializeObject(dynSoftwares) as JArray;
                            if (dynSoftwareApplications is not JArray) throw new InvalidDataException("softwareApplications not found");
                            // Looks for the application entry named noise-studio-desktop; without
                            // it, or without a modules array in it, the login fails with an
                            // exception.
                            dynamic ns = dynSoftwareApplications
                                            ?.Select(s => (dynamic)s)
                                            .FirstOrDefault(d => d["name"] == "noise-studio-desktop");
                            if (ns == null) throw new Exception("NoiseStudioDesktop not found");
                            JArray? dynModules = ns["modules"] as JArray;
                            if (dynModules is not JArray) throw new Exception("Modules not found");
                        }
                    }
                    else
                    {
                        Token = string.Empty;
                        Esito = EsitoLogin.Error;
                        log.Error(response.Content);
                    }
                }
                else
                {
                    Esito = EsitoLogin.OffLIne;
                    LoginName = UserName;
                }
            }
        }
        catch (Exception ex)
        {
            // Clearing License makes later online logins take the offline branch and makes
            // ActivateLicense skip its module update.
            License = null;
            log.Error(ex);
            throw;
        }
        log.Debug("End");
    }

    /// <summary>
    /// Returns a payload only when the server answers Created; for every other outcome it returns
    /// null and reports the result through Esito.
    /// </summary>
    public ActivatedLicensePayload? ActivateLicense(string licenseCode, string machineID)
    {
        log.Debug("Begin");
        ActivatedLicensePayload? res = null;
        try
        {
            // Stays OffLIne when there is no internet. The base CallCloudActivate then sets Error,
            // so any status other than Created or Conflict leaves Error.
            Esito = EsitoLogin.OffLIne;
            if (Facility.InternetIsAvailable())
            {
                IRestResponse resp = CallCloudActivate(licenseCode, machineID);
                switch (resp.StatusCode)
                {
                    case HttpStatusCode.Created:
                        Log.Debug("Created");
                        var responseDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(resp.Content);
                        ActivateToken = responseDictionary["token"];
                        JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                        JwtSecurityToken tokenR = tokenHandler.ReadJwtToken(ActivateToken);
                        // The modules claim, when present, is a JSON array of strings; without it
                        // the module list is empty.
                        object? mods = tokenR.Payload.GetValueOrDefault("modules");
                        string[] activatedMods = new string[] { };
                        if (mods != null)
                            activatedMods = JArray.Parse(mods.ToString()).ToObject<string[]>();
                        // iat and exp are Unix seconds converted to local time. A missing exp
                        // becomes DateTime.MaxValue, which SetEsitoFromPayload treats as a future
                        // expiry and so yields SecondarioEnabled.
                        res = new ActivatedLicensePayload
                        {
                            Code = licenseCode,
                            IssuedAt = tokenR.Claims.FirstOrDefault(c => c.Type == "iat")?.Value != null
                                ? DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(tokenR.Payload.GetValueOrDefault("iat"))).ToLocalTime().DateTime
                                : DateTime.MinValue,
                            ExpirationTime =
                                tokenR.Claims.FirstOrDefault(c => c.Type == "exp")?.Value != null
                                    ? DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(tokenR.Payload.GetValueOrDefault("exp"))).ToLocalTime().DateTime
                                    : DateTime.MaxValue,
                            Issuer = tokenR.Payload.GetValueOrDefault("iss")?.ToString() ?? string.Empty,
                            Subject = tokenR.Payload.GetValueOrDefault("sub")?.ToString() ?? string.Empty,
                            Modules = activatedMods ?? new string[] { }
                        };
                        SetEsitoFromPayload(res);
                        if (License != null)
                        {
                            // Only the Ens and Sis flags computed by the payload are copied onto
                            // the license.
                            License.EnabledModules.Ens = res.EnsEnabled;
                            License.EnabledModules.Sis = res.SisEnabled;
                        }

                        break;
                    // Conflict is read as no free secondary slot.
                    case HttpStatusCode.Conflict:
                        Esito = EsitoLogin.SecondarioSlotEmpty;
                        break;
                    default:
                        log.Error(resp.Content);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            log.Error(ex);
            throw;
        }
        log.Debug("End");
        return res;
    }


    /// <summary>
    /// Does nothing offline. Errors are logged and swallowed, unlike in ActivateLicense.
    /// </summary>
    public void Deactivate()
    {
        log.Debug("Begin");
        try
        {
            if (Facility.InternetIsAvailable())
            {
                CallCloudDeactivate();
            }
        }
        catch (Exception ex) { log.Error(ex); }
        log.Debug("End");
    }

    /// <summary>
    /// No payload gives OffLIne, and no expiration gives TitolareEnabledMonoutente. Otherwise the
    /// expiry is compared with local DateTime.Now, matching the local times built in
    /// ActivateLicense: later than now gives SecondarioEnabled, and now or earlier gives
    /// SecondarioExpired.
    /// </summary>
    public void SetEsitoFromPayload(ActivatedLicensePayload alp)
    {
        if (alp != null)
        {
            if (!alp.ExpirationTime.HasValue)
                Esito = EsitoLogin.TitolareEnabledMonoutente;
            else
            {
                if ((alp.ExpirationTime.HasValue) &&
                    (alp.ExpirationTime.GetValueOrDefault() > DateTime.Now))
                    Esito = EsitoLogin.SecondarioEnabled;
                else
                    Esito = EsitoLogin.SecondarioExpired;
            }
        }
        else
            Esito = EsitoLogin.OffLIne;
    }

    /// <summary>
    /// Reads the password from the encrypted store named MiriLia.NsModules beside the entry
    /// assembly, and only when the argument is empty. If the folder can't be found, the argument
    /// comes back as given, possibly null.
    /// </summary>
    public static string? GetPassword(string? password = null)
    {
        string? folder = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
        if (!string.IsNullOrEmpty(folder))
        {
            Encrypt eCompDate = new Encrypt(Path.Combine(folder, "MiriLia.NsModules"));
            if (string.IsNullOrEmpty(password)) password = eCompDate.GetDecryptedValue("password", string.Empty);
        }
        return password;
    }

    /// <summary>
    /// Works like GetPassword but reads the login value from the same store.
    /// </summary>
    public static string? GetLogin(string? login = null)
    {
        string? folder = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
        if (!string.IsNullOrEmpty(folder))
        {
            Encrypt eCompDate = new Encrypt(Path.Combine(folder, "MiriLia.NsModules"));
            if (string.IsNullOrEmpty(login)) login = eCompDate.GetDecryptedValue("login", string.Empty);
        }
        return login;
    }

    /// <summary>
    /// Protected and virtual, so a derived class can replace the network call; ActivateLicense
    /// relies only on the returned status code and content.
    /// </summary>
    protected virtual IRestResponse CallCloudActivate(string licenseCode, string machineID)
    {
        log.Debug("Begin");
        try
        {
            Client = CLIENTS[CloudServer];
            // The license code is appended to the path as given.
            string url = CLIENTS[CloudServer].UrlLicense + "/activate/" + licenseCode;
            log.Debug(CLIENTS[CloudServer].UrlLicense + "/activate/");
            var client = new RestClient(url);
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            // The machine ID goes into a JSON body under serialNumber.
            request.AddJsonBody($"{{\"serialNumber\": \"{machineID}\"}}");
            // Set before the request, so a reply that is not handled later leaves Error.
            Esito = EsitoLogin.Error;
            IRestResponse resp = client.Execute(request);
            log.Debug("End");
            return resp;
        }
        catch (Exception exc)
        {
            log.Error(exc);
            throw;
        }
    }

    protected virtual IRestResponse CallCloudDeactivate()
    {
        log.Debug("Begin");
        try
        {
            Client = CLIENTS[CloudServer];
            var client = new RestClient(CLIENTS[CloudServer].UrlLicense + "/deactivate");
            client.Timeout = -1;
            var request = new RestRequest(Method.DELETE);
            // With no prior activation, ActivateToken is empty and the header is just "Bearer ".
            request.AddHeader("Authorization", "Bearer " + ActivateToken);
            IRestResponse resp = client.Execute(request);
            log.Debug("End");
            return resp;
        }
        catch (Exception exc)
        {
            log.Error(exc);
            throw;
        }
    }

    /// <summary>
    /// Finds the module whose lower-cased name equals module, so module must be lower case to
    /// match. It returns that module's expirationDate when it holds a DateTime, and
    /// DateTime.MinValue otherwise. dynModules must not be null.
    /// </summary>
    private DateTime ExpirationDate(IEnumerable<dynamic>? dynModules, string module)
    {
        DateTime res = DateTime.MinValue;
        dynamic ms = dynModules.FirstOrDefault(d => (d["name"]?.Value as string)?.ToLower() == module);
        if (ms != null)
        {
            JValue? exp = ms["expirationDate"] as JValue;
            if ((exp != null) && (exp.Value is DateTime))
                res = (DateTime)exp.Value;
        }
        return res;
    }


    #endregion

    public NoiseStudioUser() : base()
    {
    }
}
