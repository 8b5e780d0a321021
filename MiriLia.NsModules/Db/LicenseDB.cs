/*
 * Keeps per-user license records in a RavenDB collection, each as one encrypted JSON blob next to
 * plain UserName and MachineId fields that are used to find it. SaveLicense serializes the whole
 * object and encrypts it with a Rijndael key read from an encrypted settings file. It then either
 * puts a new document or overwrites the Content of the existing one loaded by id. ReadLicense does
 * the reverse: it matches records by user and machine, decrypts them, and keeps those whose
 * activated payload names the requested module. SetUser copies the restored fields back onto a
 * user object, and ModalitàMonoutente rewrites the mono-user flag inside every stored record. The
 * three public database methods catch and log any exception instead of throwing, so callers see an
 * empty result or no change.
 */
using MiriLia.NsUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Raven.Client.Documents;
using Raven.Client.Documents.Commands;
using Raven.Client.Documents.Session;
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MiriLia.NsModules.Db
{
    /// <summary>
    /// Store, Options and log are used unqualified here and come from SessionBase or its bases;
    /// each database method opens and disposes its own session.
    /// </summary>
    public class LicenseDB : SessionBase
    {
        public const int MAX_TIME_REMAINING = 28800; // 8 ore
        public const int TIME_REMAINING_INFINITE = -2147483648;

        public const string LICENSEDB_COLLECTION_NAME = "LicenseDBs";

        /// <summary>
        /// Names of properties read from the raw stored documents, which are queried as JObject
        /// rather than as LicenseDB.
        /// </summary>
        public const string CONTENT_FIELD = "Content";
        public const string USERNAME_FIELD = "UserName";
        public const string MACHINEID_FIELD = "MachineID";

        /// <summary>
        /// Setting name and section passed to GetDecryptedValue in GetRijndaelKey to fetch the
        /// encryption key.
        /// </summary>
        public const string RIJNDAEL_KEY_VALUE = "RijndaelKey";
        public const string RIJNDAEL_KEY_SECTION = "secureAppSettings2";

        /// <summary>
        /// SaveLicense uses this to choose between creating a new document and updating an existing
        /// one. It is also serialized into the encrypted content, and ReadLicense overwrites it
        /// with the record's own "Id" after decrypting.
        /// </summary>
        public string id { get; set; } = string.Empty;
        public MiriLia.NsUtility.License License { get; set; } = new MiriLia.NsUtility.License();
        public string EMail { get; set; } = string.Empty;
        public string LoginName { get; set; } = string.Empty;
        public LicenseDB()
        {
        }
        /// <summary>
        /// Snapshots the logged user together with this machine's identifier, so the record can
        /// later be matched by user name and machine.
        /// </summary>
        public LicenseDB(global::NsUtility.NoiseStudioUser loggedUser)
        {
            Login = loggedUser.UserName;
            MachineId = MachineIdentification.GetMachineIdentifier();
            BaseLogged.log.Debug("MachineId: " + MachineId);
            License = loggedUser.License;
            EMail = loggedUser.EMail;
            LoginName = loggedUser.LoginName;
            LoginType = loggedUser.LoginType;
            // A Demo login starts with MAX_TIME_REMAINING (28800); any other login type gets -1.
            TimeRemaining = loggedUser.LoginType == LoginType.Demo ? MAX_TIME_REMAINING : -1;
            IsMonoUtente = loggedUser.IsMonoUtente;
        }

        public string Login { get; set; }
        public string MachineId { get; set; }
        public LoginType LoginType { get; set; }
        public int TimeRemaining { get; set; }

        // Modalità mono utente
        public bool IsMonoUtente { get; set; }

        /// <summary>
        /// ReadLicense keeps only licenses whose payload lists modules, so a record with a null
        /// payload is never returned.
        /// </summary>
        public ActivatedLicensePayload ActivatedLicensePayload { get; set; }

        /// <summary>
        /// Encrypts the whole object and writes it. A record whose id does not load gets a new
        /// document with a server-assigned id; an existing record only has its Content replaced,
        /// and its UserName and MachineId are left as they were.
        /// </summary>
        public static void SaveLicense(LicenseDB license)
        {
            BaseLogged.log.Debug("Begin");
            try
            {
                using (IDocumentSession session = Store.OpenSession(Options))
                {
                    // Fills the machine id before encrypting, so the new document's plain
                    // MachineId and the encrypted copy agree.
                    if (string.IsNullOrEmpty(license.MachineId))
                    {

                        license.MachineId = MachineIdentification.GetMachineIdentifier();
                    }
                    // nel caso in cui il record con lo stesso id non esista (nel mio caso all'aggiornamento non esiste), creo un nuovo record
                    object firstRecord = GetFirstRecordById(session, license.id);
                    BaseLogged.log.Debug(JsonConvert.SerializeObject(license));

                    // Empty when no key could be read; then nothing is written and SaveChanges is
                    // skipped.
                    var cryptedContent = GetCryptedContent(license, null);
                    if (!string.IsNullOrEmpty(cryptedContent))
                    {
                        if (firstRecord == null)
                        {
                            BaseLogged.log.Debug("firstRecord is null");
                            var documentInfo = (new DocumentInfo() { Collection = LICENSEDB_COLLECTION_NAME });
                            // These three plain properties are what GetFirstRecord matches on
                            // later, while everything else lives only inside Content.
                            Sparrow.Json.BlittableJsonReaderObject? json = session.Advanced.JsonConverter.ToBlittable(new
                            {
                                UserName = license.Login,
                                Content = cryptedContent,
                                MachineId = license.MachineId
                            }, documentInfo);
                            BaseLogged.log.Debug("Add to LicenseDBs");
                            // An id ending in "/" lets the server assign the rest of the id under
                            // the collection prefix. The command runs straight through the request
                            // executor, so the document is written now rather than by SaveChanges.
                            PutDocumentCommand cmd = new PutDocumentCommand(new Raven.Client.Documents.Conventions.DocumentConventions(),LICENSEDB_COLLECTION_NAME + "/", null, json);
                            session.Advanced.RequestExecutor.Execute(cmd, session.Advanced.Context);
                        }
                        else if (firstRecord is JObject jfirstRecord)
                        {
                            // A loaded document without a Content property is left untouched.
                            // SaveChanges below is what persists the edit to the loaded document.
                            if (jfirstRecord.ContainsKey(CONTENT_FIELD))
                            {
                                jfirstRecord[CONTENT_FIELD] = cryptedContent;
                            }
                        }
                        BaseLogged.log.Debug("SaveChanges");
                        session.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            BaseLogged.log.Debug("End");
        }

        /// <summary>
        /// Returns every license stored for this user and machine that enables the module, or an
        /// empty list on no match, no key or an error.
        /// </summary>
        public static IEnumerable<LicenseDB> ReadLicense(string userName, string machineID, string module)
        {
            BaseLogged.log.Debug("Begin");
            var toRet = new List<LicenseDB>();
            try
            {
                using (IDocumentSession session = Store.OpenSession(Options))
                {
                    // Non-JObject results are dropped before decryption is attempted.
                    var firstRecords = GetFirstRecord(session, userName, machineID).Select(r => r as JObject).Where(r => r != null);
                    foreach (var firstRecord in firstRecords)
                    { 
                        if (firstRecord?.ContainsKey(CONTENT_FIELD) == true)
                        {
                            var rijndaelKey = GetRijndaelKey();
                            var content = firstRecord[CONTENT_FIELD]?.ToString();

                            if (rijndaelKey != null && !string.IsNullOrEmpty(content))
                            {
                                var license = JsonConvert.DeserializeObject<LicenseDB>(
                                    Encrypt.DecryptStringRijndael(content, rijndaelKey));
                                // Records without an "Id" property are skipped even when they
                                // decrypt, because the id could not be restored.
                                if (license != null && firstRecord.ContainsKey("Id"))
                                {
                                    license.id = firstRecord["Id"]?.ToString() ?? string.Empty;

                                    toRet.Add(license);
                                }
                            }
                        }
                    }

                    // Module matching is by substring: with module "Base", a payload listing
                    // "BaseExtra" also qualifies.
                    toRet = toRet.Where(l => l?.ActivatedLicensePayload?.Modules.Any(m => m.Contains(module)) == true).ToList();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            BaseLogged.log.Debug("End");
            return toRet;
        }

        /// <summary>
        /// Reverse of the constructor that takes the logged user; Login and MachineId are not
        /// copied back.
        /// </summary>
        public void SetUser(global::NsUtility.NoiseStudioUser loggedUser)
        {
            BaseLogged.log.Debug("Begin");
            loggedUser.License = License;
            loggedUser.EMail = EMail;
            loggedUser.LoginName = LoginName;
            loggedUser.LoginType = LoginType;
            loggedUser.TimeRemaining = TimeRemaining;
            loggedUser.IsMonoUtente = IsMonoUtente;
            BaseLogged.log.Debug("End");
        }
        /// <summary>
        /// Sets the flag on this instance only in memory and rewrites it in every record of the
        /// collection, whatever its user or machine.
        /// </summary>
        public void ModalitàMonoutente(bool monoutente)
        {
            BaseLogged.log.Debug("Begin");
            try
            {
                IsMonoUtente = monoutente;
                using (IDocumentSession session = Store.OpenSession(Options))
                {
                    // Loads the whole collection into memory before any filtering.
                    var jrs = session.Query<JObject>(collectionName: LICENSEDB_COLLECTION_NAME).ToList();
                    foreach (JObject? jr in jrs)
                    {
                        if (jr != null)
                        {
                            var jrO = jr as JObject;
                            if (jrO != null)
                            {
                                if (jrO.ContainsKey(CONTENT_FIELD))
                                {

                                    var cryptedContent = jrO[CONTENT_FIELD]?.ToString();
                                    var rijndaelKey = GetRijndaelKey();
                                    if (cryptedContent != null && rijndaelKey != null)
                                    {
                                        var license = JsonConvert.DeserializeObject<LicenseDB>(Encrypt.DecryptStringRijndael(cryptedContent, rijndaelKey));
                                        if (license != null)
                                        {
                                            license.IsMonoUtente = monoutente;
                                            // When decryption gives null, the original encrypted
                                            // text is written back unchanged.
                                            cryptedContent = GetCryptedContent(license, null);
                                        }
                                        jrO[CONTENT_FIELD] = cryptedContent;
                                    }
                                }
                            }
                        }
                    }

                    // One SaveChanges commits the edits to all records at once.
                    session.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            BaseLogged.log.Debug("End");
        }

        /// <summary>
        /// A null or empty key falls back to the configured key. When no key is found at all, the
        /// result is an empty string, not null.
        /// </summary>
        private static string? GetCryptedContent(LicenseDB license, string? key = null)
        {
            BaseLogged.log.Debug("Begin");
            string toRet = string.Empty;
            if (String.IsNullOrEmpty(key))
            {
                key = GetRijndaelKey();
            }
            if (key != null)
            {
                toRet = Encrypt.EncryptStringRijndael(JsonConvert.SerializeObject(license), key);

            }
            else
            {
                BaseLogged.log.Warn("key is null");
            }
            BaseLogged.log.Debug("End");
            return toRet;
        }

        /// <summary>
        /// Reads a settings file named "MiriLia.NsModules" in the executing assembly's folder again
        /// on every call; callers treat a null result as "no key".
        /// </summary>
        private static string? GetRijndaelKey()
        {
            BaseLogged.log.Debug("Begin");
            var cfg = new Encrypt(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MiriLia.NsModules"), "");
            var toRet = cfg.GetDecryptedValue(RIJNDAEL_KEY_VALUE, null, RIJNDAEL_KEY_SECTION);
            BaseLogged.log.Debug("End");
            return toRet;
        }

        /// <summary>
        /// Filters client-side after loading the full collection. An empty userName gives no
        /// records, and a null machineID matches records that have no MachineID property, since
        /// both sides are then null.
        /// </summary>
        private static IEnumerable<object> GetFirstRecord(IDocumentSession session, string userName, string machineID)
        {
            BaseLogged.log.Debug("Begin");
            var toRet = Enumerable.Empty<object>();
            if (!string.IsNullOrEmpty(userName))
            {
                toRet = session.Query<JObject>(collectionName: LICENSEDB_COLLECTION_NAME).ToList().Where(
                jfr => (jfr.ContainsKey(USERNAME_FIELD) && jfr[USERNAME_FIELD]!.ToString() == userName && jfr[MACHINEID_FIELD]?.ToString() == machineID)
                ).ToList();
            }

            BaseLogged.log.Debug("End");
            return toRet;
        }

        /// <summary>
        /// Loads by document id; callers treat a null result as "record not found".
        /// </summary>
        private static object? GetFirstRecordById(IDocumentSession session, string id)
        {
            BaseLogged.log.Debug("Begin");
            var toRet = session.Load<JObject>(id);

            BaseLogged.log.Debug("End");
            return toRet;
        }
    }
}
