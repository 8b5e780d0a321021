// The library's start: runs the jobs of the four folders on the input it is given.
using System.Globalization;
using Galdetix.Ns1.Dodl2Dl5;
using MiriLia.NsUtility;

var culture = CultureInfo.InvariantCulture;
// A wrong or empty argument prints the error the library's own code gives.
AppDomain.CurrentDomain.UnhandledException += (_, e) => { Console.Error.WriteLine(((Exception)e.ExceptionObject).Message); Environment.Exit(1); };
if (args.Length == 0)
{
    Console.WriteLine("commands: pattern <index> | sort <search> <values...> | intensity <from> <to> <width> | bytes <value> | percentile <fraction> <values...> | dbsum <dB> <dB> | unixtime <ms> [zone] | colour <png-out> | store <name> | field <tag> | fieldtype <name> | fieldcopy <code> | login <user> <password> | upload <user> <password> <workspace> <file> | jobs <user> <password> <workspace> | activate <user> <password> <code> | download <user> <password> <workspace> <session> <measure> | graphql <url> <query> [token] | fascia <instant> <name=HH-HH>... | certificates <days-to-expiry>... | license <user> [module] | project <name> <dB>... | projects <name> <dB>... | series <period ms> <dB>... | attachment <file> | notify <type>=<message>... | reverb <dB/s> <floor dB> | impulse <dB/s> <floor dB> | insulation <file> | building <class> | views <name>... | convert <folder-or-file>... <destination> | import <measurement file> <project> | import <recording.wav> | csv <file> <runningleq|fasce|logsum|spectra|minsonogram|globals> | source <file> | decay <ms:dB>... | bands <Hz>... | report <field>...");
    return 1;
}
// The measurement store the Db commands use: its url setting points at this machine (the store runs in-process).
MiriLia.NsModules.Db.SessionBase.DbUrl = Environment.GetEnvironmentVariable("MIRILIA_DB_URL") ?? "http://127.0.0.1:8080";
MiriLia.NsModules.Db.SessionBase.DbName = "MiriLia";
switch (args[0])
{
    case "pattern":
        Console.WriteLine(PatternGenerator.NextPattern(int.Parse(args[1], culture)));
        break;
    case "bytes":
        var buffer = new byte[2];
        Utility.Set2ByteValue(double.Parse(args[1], culture), buffer, 0);
        Console.WriteLine(Convert.ToHexString(buffer));
        break;
    case "percentile":
        var values = args.Skip(2).Select(v => double.Parse(v, culture)).ToArray();
        Console.WriteLine(FunzioniMatematiche.Percentile(values, double.Parse(args[1], culture)).ToString(culture));
        break;
    case "dbsum":
        Console.WriteLine(FunzioniMatematiche.SommaLogaritmica(double.Parse(args[1], culture), double.Parse(args[2], culture)).ToString("0.0", culture));
        break;
    case "sort":
    {
        // sort <search> <values...>: the values quick-sorted, and the index binarySearch gives for the search value.
        var sorted = args.Skip(2).Select(v => double.Parse(v, culture)).ToArray();
        ArrayExtensions.QuickSort(sorted, 0, sorted.Length - 1);
        Console.WriteLine($"{string.Join(" ", sorted.Select(v => v.ToString(culture)))}; {args[1]} at {ArrayExtensions.binarySearch(sorted, 0, sorted.Length - 1, double.Parse(args[1], culture))}");
        break;
    }
    case "intensity":
        // intensity <from> <to> <width>: the colour classes of a range (red intensity per class), and the generator's intensities for indices 0..7.
        var classi = ColorManager.GetIntiensities(new Intervallo<double> { Start = double.Parse(args[1], culture), End = double.Parse(args[2], culture) }, double.Parse(args[3], culture), b => System.Drawing.Color.FromArgb(b, 0, 0));
        Console.WriteLine(string.Join(" ", classi.Select(c => $"{c.Range.Start.ToString(culture)}-{c.Range.End.ToString(culture)}:{c.Color.R}")) + "; " + string.Join(" ", Enumerable.Range(0, 8).Select(new IntensityGenerator().NextIntensity)));
        break;
    case "license":
    {
        // license <user> [module]: saves the user's licence record and reads it back; without a valid licence key it is refused.
        var lic = new MiriLia.NsModules.Db.LicenseDB { Login = args[1] };
        MiriLia.NsModules.Db.LicenseDB.SaveLicense(lic);
        var found = MiriLia.NsModules.Db.LicenseDB.ReadLicense(args[1], lic.MachineId, args.Length > 2 ? args[2] : "MiriLia").Count();
        Console.WriteLine($"machine {lic.MachineId[..12]}... licences found: {found} -> {(found > 0 ? "licensed" : "refused")}");
        break;
    }
    case "unixtime":
        Console.WriteLine(DateTimeExtension.UnixTimeStampToDateTime(long.Parse(args[1], culture), args.Length > 2 ? args[2] : "").ToString("s", culture));
        break;
    case "colour":
        // A 4x4 bitmap whose top half is filled with the nearest free colour, appended below a copy of itself.
        using (var bmp = new System.Drawing.Bitmap(4, 4))
        {
            var colour = new ColorManager(0).NextColour();
            using var filled = Images.ColoraArea(bmp, new System.Drawing.Point(0, 0), colour);
            using var joined = Images.Append(filled, filled);
            joined.Save(args[1]);
            using var tiled = Images.Tile(filled, filled);
            Console.WriteLine($"{args[1]}: {joined.Width}x{joined.Height} (tiled {tiled.Width}x{tiled.Height}), colour {System.Drawing.ColorTranslator.ToHtml(colour)}, near {System.Drawing.ColorTranslator.ToHtml(new ColorManager(0).NearColour(colour))}, contrast {System.Drawing.ColorTranslator.ToHtml(ColorManager.GetMaxContrast(colour))}");
        }
        break;
    case "projects":
    {
        // projects <name> <dB>...: a project with one session (a value a second) saved, duplicated, listed, exported, imported and removed.
        long p0 = 1704103200000;
        var sessione = Sessione(p0, args[2..]);
        var idP = MiriLia.NsModules.ProjectManager.NewProject(new MiriLia.NsModules.Db.Project { Name = args[1] }, new List<MiriLia.NsModules.Dl5> { sessione });
        var progetto = MiriLia.NsModules.ProjectManager.LoadProject(idP);
        progetto.Descrizione = "salvato";
        bool salvato = MiriLia.NsModules.ProjectManager.SaveProject(progetto);
        Console.WriteLine($"created {idP}; saved {salvato}: {MiriLia.NsModules.ProjectManager.LoadProject(idP).Descrizione}");
        MiriLia.NsModules.ProjectManager.DuplicaProgetto(idP, new MiriLia.NsModules.Db.Project { Name = args[1] + " copia" });
        string Elenco(bool abilitato) => string.Join(", ", MiriLia.NsModules.ProjectManager.GetAllProjects(abilitato).Select(p => $"{p.Id} {p.Name}").OrderBy(n => n));
        Console.WriteLine($"listed: {Elenco(true)}; demo only: [{Elenco(false)}]");
        string esportato = MiriLia.NsModules.ProjectManager.ExportProject(MiriLia.NsModules.ProjectManager.LoadProject(idP));
        string cartella = Path.GetDirectoryName(esportato);
        Console.WriteLine($"exported: {string.Join(" ", Directory.GetFiles(cartella).Select(Path.GetFileName).OrderBy(n => n))}");
        string importato = MiriLia.NsModules.ProjectManager.ImportProject(cartella);
        Directory.Delete(cartella, true);
        var nuovo = MiriLia.NsModules.ProjectManager.GetAllProjects(true).Single(p => p.Name == importato);
        var misuraImportata = MiriLia.NsModules.ProjectManager.LoadProject(nuovo.Id).Documents.Single().SingleMeasures.Single();
        var serieImportata = MiriLia.NsModules.Db.TimeSerie.GetTimeHistoryByDocId4(misuraImportata.Id, "LAeq", 1000);
        Console.WriteLine($"imported: {nuovo.Id} {importato}, {misuraImportata.Id}: {string.Join(" ", serieImportata.Values.Select(v => string.Join("/", v.Select(x => x.ToString(culture)))))}");
        MiriLia.NsModules.ProjectManager.RemoveProject(MiriLia.NsModules.ProjectManager.LoadProject(idP));
        Console.WriteLine($"removed {idP}: {Elenco(true)}");
        break;
    }
    case "series":
    {
        // series <period ms> <dB>...: a session's LAeq series (and the levels as the bins of one FFT spectrum, 5 Hz apart) stored, then read back whole, from its ends, by range and as an FFT.
        long s0 = 1704103200000;
        int passo = int.Parse(args[1], culture);
        var livelli = args.Skip(2).Select(v => double.Parse(v, culture)).ToList();
        var misurazione = new MiriLia.NsModules.Dl5
        {
            name = "serie", minTimestamp = DateTime.UnixEpoch.AddMilliseconds(s0), maxTimestamp = DateTime.UnixEpoch.AddMilliseconds(s0 + passo * (livelli.Count - 1)),
            singleMeasures = new MiriLia.NsModules.Singlemeasures
            {
                config = new[] { new MiriLia.NsModules.SingleMeasureConfig { measureId = "m1", label = "LAeq", pond = "A", period = passo } },
                values = livelli.Select((v, i) => new MiriLia.NsModules.SingleMeasureValue { timestamp = s0 + passo * i, data = new() { ["m1"] = v } }).ToArray(),
            },
            FFTMeasures = new MiriLia.NsModules.FFTmeasures
            {
                config = new[] { new MiriLia.NsModules.OctaveMeasureConfig { measureId = "f1", period = passo, bands = new[] { "5" } } },
                values = new[] { new MiriLia.NsModules.OctaveMeasureValue { timestamp = s0, data = new() { ["f1"] = livelli.Select(v => (double?)v).ToList() } } },
            },
        };
        var idS = MiriLia.NsModules.ProjectManager.NewProject(new MiriLia.NsModules.Db.Project { Name = "serie" }, new List<MiriLia.NsModules.Dl5> { misurazione });
        var docS = MiriLia.NsModules.ProjectManager.LoadProject(idS).Documents.Single();
        string idMisura = docS.SingleMeasures.Single().Id;
        string Righe(MiriLia.NsUtility.TimeHistory th) => string.Join(" ", Enumerable.Range(0, th.Count).Select(i => $"{th.Timestamps[i]:HH:mm:ss.fff}={string.Join("/", th.Values[i].Select(x => x.ToString(culture)))}"));
        var intera = new TimeSerieService().GetTimeHistoryByDocId4(idMisura, "LAeq", passo);
        var primo = MiriLia.NsModules.Db.TimeSerie.FirstTimeStamp(idMisura, "LAeq");
        var ultimo = MiriLia.NsModules.Db.TimeSerie.LastTimeStamp(idMisura, "LAeq");
        var sessioneDb = (Raven.Client.Documents.Session.IDocumentSession)MiriLia.NsModules.Db.TimeSerie.OpenSession();
        var periodo = MiriLia.NsModules.Db.TimeSerie.GetPeriodo(sessioneDb, idMisura, "LAeq[0]", "MeasureDocs");
        MiriLia.NsModules.Db.TimeSerie.CloseSession(sessioneDb);
        var tratto = MiriLia.NsModules.Db.TimeSerie.GetTimeHistoryByDocId5(idMisura, "LAeq", new[] { new IntervalloDateTime(primo.AddMilliseconds(passo), ultimo) });
        var md = MiriLia.NsModules.ProjectManager.GetMeasureDoc<MiriLia.NsModules.Db.MeasureDoc>(idMisura);
        var analisi = MiriLia.NsModules.NsAnalysisBase.GetTimeHistory(idMisura, "LAeq", md, MiriLia.NsModules.UnitàDiMisura.UDM_dB);
        var fftDoc = docS.FFTMeasures.Single().Id;
        var fft = MiriLia.NsModules.Db.TimeSerie.GetFFTByDocId(fftDoc, "f1");
        Console.WriteLine($"{idMisura} whole: {Righe(intera)}");
        Console.WriteLine($"first {primo:HH:mm:ss.fff} last {ultimo:HH:mm:ss.fff} period {periodo.TotalMilliseconds} ms; from {primo.AddMilliseconds(passo):HH:mm:ss.fff}: {Righe(tratto)} (period {tratto.Period}); analysis reads {analisi.Count} rows");
        Console.WriteLine($"{fftDoc} FFT: {string.Join(" ", fft.Select(e => $"{e.Timestamp:HH:mm:ss.fff}={string.Join("/", e.Values.Select(x => x.ToString(culture)))}"))}");
        break;
    }
    case "attachment":
    {
        // attachment <file>: the file stored on a new project as an attachment, read back, downloaded to a temporary folder and removed.
        var idA = MiriLia.NsModules.ProjectManager.NewProject(new MiriLia.NsModules.Db.Project { Name = "allegati" }, null);
        string nomeAllegato = Path.GetFileName(args[1]);
        MiriLia.NsModules.Db.TimeSerie.AddAllegato(idA, nomeAllegato, args[1]);
        byte[] letto = MiriLia.NsModules.Db.TimeSerie.GetAttachment(idA, nomeAllegato);
        string scaricati = Directory.CreateTempSubdirectory("allegati").FullName;
        var file = new Dictionary<string, string>();
        MiriLia.NsModules.Db.TimeSerie.DownloadAllAttachment(idA, scaricati, file);
        Console.WriteLine($"{idA} {nomeAllegato}: read back {letto.Length} bytes, same as the file: {letto.SequenceEqual(File.ReadAllBytes(args[1]))}");
        Console.WriteLine(string.Join(" ", file.Select(f => $"downloaded {f.Key}: {Path.GetFileName(f.Value)} {new FileInfo(f.Value).Length} bytes")));
        Directory.Delete(scaricati, true);
        MiriLia.NsModules.Db.TimeSerie.RemoveAllegato(idA, nomeAllegato);
        Console.WriteLine($"removed: {MiriLia.NsModules.Db.TimeSerie.GetAttachment(idA, nomeAllegato).Length} bytes left");
        break;
    }
    case "notify":
    {
        // notify <type>=<message>...: notifications stored a minute apart (the last newest), read back newest first, then those of the last 90 seconds.
        var adesso = DateTime.Now;
        for (int i = 1; i < args.Length; i++)
        {
            var parti = args[i].Split('=', 2);
            MiriLia.NsModules.Db.Notifications.AddNotification(new MiriLia.NsModules.Db.NotificationEntry(parti[1], adesso.AddMinutes(i - args.Length + 1), Enum.Parse<MiriLia.NsModules.Db.NotificationType>(parti[0])));
        }
        Console.WriteLine("all: " + string.Join(", ", MiriLia.NsModules.Db.Notifications.GetAll().Select(n => $"{n.Type} {n.Message}")));
        Console.WriteLine("last 90 s: " + string.Join(", ", MiriLia.NsModules.Db.Notifications.GetAll(adesso.AddSeconds(-90), adesso).Select(n => $"{n.Type} {n.Message}")));
        break;
    }
    case "store":
        // In-process document store; the url setting points at this machine.
        var store = MiriLia.NsModules.DocumentStoreHolder.CreateStore(Environment.GetEnvironmentVariable("MIRILIA_DB_URL") ?? "http://127.0.0.1:8080");
        var doc = new Dictionary<string, string> { ["Name"] = args[1] };
        string id;
        using (var s = store.OpenSession()) { s.Store(doc, "docs/1"); s.SaveChanges(); id = "docs/1"; }
        using (var s = store.OpenSession()) Console.WriteLine($"{id}: {s.Load<Dictionary<string, string>>(id)["Name"]}");
        break;
    case "field":
        // An RTF keywords tag read into a report template field; prints the tag for it again.
        var tagField = new TemplateKeywordsField();
        tagField.InitFromRtf(args[1]);
        Console.WriteLine($"code: {tagField.Code ?? "(none)"} result: {tagField.Result ?? "(none)"}");
        if (tagField.Code != null) Console.WriteLine(TemplateKeywordsField.GetRtfTag(tagField.Code));
        break;
    case "fieldtype":
        TemplateKeywordsField.RegisterType();
        var created = Telerik.Windows.Documents.Model.Fields.CodeBasedFieldFactory.CreateField(args[1]);
        Console.WriteLine(created == null ? $"no field type {args[1]}" : $"{created.GetType().Name} ({created.FieldTypeName}, {created.DisplayMode})");
        break;
    case "fieldcopy":
        var source = new TemplateKeywordsField { Code = args[1], Result = args[1] };
        var copy = (TemplateKeywordsField)source.CreateInstance();
        copy.CopyPropertiesFrom(source);
        Console.WriteLine($"copy code: {copy.Code} result: {copy.Result}");
        break;
    case "login":
    {
        // login <user> <password>: signs in at the cloud (MIRILIA_CLOUD_URL) and prints the user the token names, or the refusal.
        var user = new NsUtility.NoiseStudioUser();
        user.LoginSilent(0, args[1], args[2]);
        Console.WriteLine(user.Token != "" ? $"signed in: {user.LoginName} <{user.EMail}> {user.Initials}, modules enabled: {user.License.EnabledModules.Ens || user.License.EnabledModules.Sis}" : $"not signed in: {user.Esito}");
        break;
    }
    case "upload":
    case "jobs":
    {
        // upload <user> <password> <workspace> <file>: the file sent to the workspace and its jobId. jobs <user> <password> <workspace>: the workspace's jobs.
        var user = new NsUtility.NoiseStudioUser();
        user.LoginSilent(0, args[1], args[2]);
        var conn = new MiriLia.NsModules.NoiseStudioConnection(user);
        if (args[0] == "upload")
            Console.WriteLine($"jobId: {conn.UploadFile(Path.GetFullPath(args[4]), args[3], user.Token)}");
        else
            foreach (var job in await conn.GetWorkspaceJobs(args[3]))
                Console.WriteLine($"{job.id} {job.originalFilename} {job.kind}");
        break;
    }
    case "activate":
    {
        // activate <user> <password> <licence code>: the activation's outcome and enabled modules, then deactivates.
        var user = new NsUtility.NoiseStudioUser();
        user.LoginSilent(0, args[1], args[2]);
        var payload = user.ActivateLicense(args[3], MachineIdentification.GetMachineIdentifier());
        Console.WriteLine($"{(payload == null ? "refused" : "activated")}: {user.Esito}, Ens {user.License.EnabledModules.Ens}, Sis {user.License.EnabledModules.Sis}");
        user.Deactivate();
        break;
    }
    case "download":
    {
        // download <user> <password> <workspace> <session> <measure>: the measure downloaded from the cloud into a new project, its time history read back (session as in example/data/cloud/<session>.json).
        var user = new NsUtility.NoiseStudioUser();
        user.LoginSilent(0, args[1], args[2]);
        var sessione = Newtonsoft.Json.JsonConvert.DeserializeObject<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSession>(File.ReadAllText(Path.Combine("example", "data", "cloud", args[4] + ".json")))!;
        var categoria = sessione.timeSingleMeasures.Single(m => m.id == args[5]);
        var conn = new MiriLia.NsModules.NoiseStudioConnection(user)
        {
            SelectedWorkspace = new MiriLia.NsModules.Model.GraphQLCodeGen.Types.Workspace { id = args[3], name = args[3] }, SelectedSession = sessione,
            DateStart = categoria.minTimestamp, DateEnd = categoria.maxTimestamp, DurataComplessiva = categoria.maxTimestamp - categoria.minTimestamp, FirstMeasureTs = categoria.minTimestamp,
        };
        conn.DownloadMisura(categoria, 0, sessione);
        conn.SoundSessionDownloaded.WaitOne(TimeSpan.FromSeconds(30));
        if (conn.Misurazioni.IsEmpty) { Console.WriteLine($"nothing downloaded for {args[3]}/{args[4]}/{args[5]}"); return 1; }
        var dl5 = conn.Misurazioni.Values.Single();
        var idProgetto = MiriLia.NsModules.ProjectManager.NewProject(new MiriLia.NsModules.Db.Project { Name = args[4] }, new List<MiriLia.NsModules.Dl5> { dl5 });
        var misura = MiriLia.NsModules.ProjectManager.LoadProject(idProgetto).Documents.Single().SingleMeasures.Single();
        var config = dl5.singleMeasures.config[0];
        var serie = MiriLia.NsModules.Db.TimeSerie.GetTimeHistoryByDocId4(misura.Id, config.label, config.period);
        Console.WriteLine($"{idProgetto} {misura.Id}: {config.label} {string.Join(" ", serie.Timestamps.Zip(serie.Values, (t, v) => $"{t:HH:mm:ss} {v[0].ToString("0.0", culture)}"))}");
        break;
    }
    case "graphql":
        // Sends the query with the library's GraphQL helper and prints the response data as JSON (its errors when it holds no data).
        var gql = await MiriLia.NsUtility.GraphQL.SendGraphQLQuery<object>(args[2], args[1], args.Length > 3 ? args[3] : "");
        if (gql.Data == null) { foreach (var e in gql.Errors ?? []) Console.WriteLine("error: " + e.Message); return 1; }
        Console.WriteLine(gql.Data);
        break;
    case "project":
    {
        // project <name> <LAeq dB>...: a session of one value a second stored in a new project, then read back.
        long t0 = 1704103200000;
        var sessione = Sessione(t0, args[2..]);
        var idProgetto = MiriLia.NsModules.ProjectManager.NewProject(new MiriLia.NsModules.Db.Project { Name = args[1] }, new List<MiriLia.NsModules.Dl5> { sessione });
        var misura = MiriLia.NsModules.ProjectManager.LoadProject(idProgetto).Documents.Single().SingleMeasures.Single();
        var serie = MiriLia.NsModules.Db.TimeSerie.GetTimeHistoryByDocId4(misura.Id, "LAeq", 1000);
        if (serie.Count == 0) { Console.WriteLine($"{idProgetto} {misura.Id}: the project holds no levels"); return 1; }
        var running = MiriLia.NsModules.NsAnalysisBase.CalcolaRunningLeq(serie, new List<IntervalloDateTime>());
        Console.WriteLine($"{idProgetto} {misura.Id}: {string.Join(" ", serie.Values.Select(v => v[0].ToString(culture)))}; running Leq {running.Values[serie.Count - 1][0].ToString("0.0", culture)}");
        break;
    }
    case "import":
    {
        // import <measurement file> <project>: the file read through the local parser, stored in a new project, its first series read back.
        if (Path.GetExtension(args[1]) == ".wav")
        {
            // import <recording.wav>: the recording's format and time range as the parser reads them.
            var wav = new MiriLia.NsModules.NoiseStudioConnection((NsUtility.NoiseStudioUser?)null).LocalParsingWav(Path.GetFullPath(args[1]));
            if (wav == null) { Console.WriteLine($"no recording read from {args[1]}"); return 1; }
            Console.WriteLine($"{wav.id}: {wav.data.metadata.Codec} {wav.data.metadata.sampleRate} Hz {wav.data.metadata.numberOfChannels} ch {wav.data.metadata.bitsPerSample} bit, {wav.data.metadata.duration.ToString(culture)} s ({wav.data.toTimestamp - wav.data.fromTimestamp} ms)");
            break;
        }
        var dl5s = new MiriLia.NsModules.NoiseStudioConnection((NsUtility.NoiseStudioUser?)null).LocalParsing(Path.GetFullPath(args[1]));
        if (dl5s.Count == 0) { Console.WriteLine($"no measures read from {args[1]}"); return 1; }
        var idProgetto = MiriLia.NsModules.ProjectManager.NewProject(new MiriLia.NsModules.Db.Project { Name = args[2] }, dl5s);
        var misura = MiriLia.NsModules.ProjectManager.LoadProject(idProgetto).Documents.Single().SingleMeasures.First();
        var label = dl5s[0].singleMeasures.config[0].label;
        var serie = MiriLia.NsModules.Db.TimeSerie.GetTimeHistoryByDocId4(misura.Id, label, dl5s[0].singleMeasures.config[0].period);
        Console.WriteLine($"{idProgetto} {misura.Id}: {string.Join(", ", dl5s[0].singleMeasures.config.Select(c => c.label))}; {label} {string.Join(" ", serie.Values.Select(v => v[0].ToString(culture)))}");
        break;
    }
    case "convert":
    {
        // convert <folder-or-file> <destination .dl5>: a folder's history.DODL files (one section per folder) or one file into the NS1 .dl5.
        // Full paths: the parser runs in its own folder.
        var converter = File.Exists(args[1]) ? null : new Converter(args[1..^1].Select(Path.GetFullPath).ToList(), new List<string>(), Path.GetFullPath(args[^1]), "");
        int code = converter?.ConvertAll() ?? 0;
        if (converter == null) new Converter(new List<string>(), new List<string>(), args[2], "").ToDl5(Path.GetFullPath(args[1]), Path.GetFileNameWithoutExtension(args[1]), null)?.Save(args[2]);
        Console.WriteLine(File.Exists(args[^1]) ? $"{args[^1]}: {new FileInfo(args[^1]).Length} bytes (code {code})" : $"nothing written (code {code})");
        break;
    }
    case "source":
    {
        // source <file>: instants and spans in a hand-made source and in an empty one; its intervals clipped to each time band (and all bands joined) and filtered by an interval.
        var righe = File.ReadAllLines(args[1]).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split(' ')).ToList();
        Func<string, DateTime> ora = s => DateTime.Parse(s, culture);
        Func<IEnumerable<IntervalloDateTime>, string> elenco = l => string.Join(" ", l.Select(i => $"{i.Start:MM-dd HH:mm}/{i.End:MM-dd HH:mm}"));
        var sorgente = new MiriLia.NsModules.Db.Sorgente { Intervalli = righe.Where(r => r[0] == "interval").Select(r => new IntervalloDateTime(ora(r[1]), ora(r[2]))).ToList() };
        var vuota = new MiriLia.NsModules.Db.Sorgente();
        foreach (var r in righe.Where(r => r[0] == "instant"))
            Console.WriteLine($"instant {r[1]}: source {(sorgente.Contains(ora(r[1])) ? "in" : "out")}, empty source {(vuota.Contains(ora(r[1])) ? "in" : "out")}");
        foreach (var r in righe.Where(r => r[0] == "span"))
            Console.WriteLine($"span {r[1]}/{r[2]}: source {(sorgente.Contains(new IntervalloDateTime(ora(r[1]), ora(r[2]))) ? "in" : "out")}, empty source {(vuota.Contains(new IntervalloDateTime(ora(r[1]), ora(r[2]))) ? "in" : "out")}");
        var bande = righe.Where(r => r[0] == "band").Select(r => new FasciaOraria { Name = r[1], Inizio = TimeSpan.FromHours(int.Parse(r[2], culture)), Fine = TimeSpan.FromHours(int.Parse(r[3], culture)) }).ToList();
        foreach (var f in bande)
        {
            sorgente.SetDurataComplessiva(f);
            Console.WriteLine($"band {f.Name}: {elenco(sorgente.GetIntervalliFasce([f]))} ({sorgente.DurataComplessiva.TotalHours.ToString(culture)} h)");
        }
        Console.WriteLine($"bands joined: {elenco(sorgente.GetIntervalliFasce(bande, true))}");
        foreach (var r in righe.Where(r => r[0] == "filter"))
            Console.WriteLine($"filtered by {r[1]}/{r[2]}: {elenco(sorgente.FiltraIntervalli(new IntervalloDateTime(ora(r[1]), ora(r[2]))))}");
        break;
    }
    case "decay":
    {
        // decay <ms:dB>...: the regression line of the decay points, the level 60 dB below its first point and the T60.
        var punti = args.Skip(1).Select(a => a.Split(':')).Select(p => (ms: double.Parse(p[0], culture), db: double.Parse(p[1], culture))).ToArray();
        double inizio = new DateTime(2024, 1, 1, 10, 0, 0).ToOADate();
        double[] ascisse = punti.Select(p => inizio + p.ms / 86400000).ToArray();
        double livelloT60 = 0;
        var retta = MiriLia.NsModules.Db.RettaDiDecadimento.Regressione(ascisse, punti.Select(p => p.db).ToArray(), ascisse[0], ref livelloT60);
        Console.WriteLine($"slope {(retta.Slope / 86400).ToString("0.0", culture)} dB/s, T60 level {livelloT60.ToString("0.0", culture)} dB, T60 {retta.TempoDiRiverbero.ToString("0", culture)} ms, correlation {retta.Correlation.ToString(culture)}");
        break;
    }
    case "bands":
    {
        // bands <Hz>...: the third-octave and octave band sets, and the indexes of the octave set and of the given bands in the third-octave list.
        var terzi = MiriLia.NsModules.Db.OctaveMeasureDoc.GetThirdBands();
        var ottave = MiriLia.NsModules.Db.OctaveMeasureDoc.GetOctaveBands();
        var richieste = args.Skip(1).Select(a => double.Parse(a, culture)).ToArray();
        Console.WriteLine($"third-octave: {terzi.Length} bands {terzi[0].ToString(culture)}-{terzi[^1].ToString(culture)} Hz");
        Console.WriteLine($"octave: {string.Join(" ", ottave.Select(b => b.ToString(culture)))} at {string.Join(" ", MiriLia.NsModules.Db.OctaveMeasureDoc.IndexOfThirOctaveBands(ottave))}");
        Console.WriteLine($"{string.Join(" ", richieste.Select(b => b.ToString(culture)))} at {string.Join(" ", MiriLia.NsModules.Db.OctaveMeasureDoc.IndexOfThirOctaveBands(richieste))}");
        break;
    }
    case "report":
    {
        // report <template field>...: an environmental-level element's and a table element's available tags and the tag each field selects; a 2x2 table element as its legacy table.
        var campi = args.Skip(1).ToList();
        var elementi = new MiriLia.NsModules.Db.ReportElement[] { new MiriLia.NsModules.Db.ReportLivelloAmbientale(), new MiriLia.NsModules.Db.ReportTabella() };
        foreach (var e in elementi)
        {
            e.SetTagsDisponibili(campi);
            Console.WriteLine($"{e.Prefix}: available [{string.Join(", ", e.TagsDisponibili)}] selected {string.Join(" ", campi.Where(c => MiriLia.NsModules.Legacy.ReportTemplate.GetFieldName(c).StartsWith(e.Prefix)).Select(c => $"{c} -> {e.GetTagSelezionato(c)}"))}");
        }
        var legacy = new MiriLia.NsModules.Db.ReportTabella([["A", 1.0], ["B", 2.0]], "Livelli", "Livelli", null).GetLegacyTable();
        Console.WriteLine($"legacy table: {legacy.ObjTable.Count} rows, columns {string.Join(" ", legacy.Columns.Select(c => $"{c.Name}:{c.Type.Name}"))}");
        break;
    }
    case "views":
        // views <name>...: the project's views cloned and put in alphanumeric order (numbers by value).
        var viste = args.Skip(1).Select(n => (MiriLia.NsModules.Db.Vista)new MiriLia.NsModules.Db.Vista { Name = n }.Clone()).ToList<IAlphaNumericComparer>();
        viste.Sort(new AlphaNumericComparer());
        Console.WriteLine(string.Join(" ", viste.Select(v => v.Name)));
        break;
    case "csv":
    {
        // csv <file> <job>: a CSV of 1 s rows (timestamp;band;...) run through runningleq|fasce|logsum|spectra|minsonogram|globals; the weighting curves sit beside the file.
        var righe = File.ReadAllLines(args[1]).Where(r => r.Trim().Length > 0).Select(r => r.Split(';')).ToList();
        var bande = righe[0].Skip(1).Select(b => double.Parse(b, culture)).ToList();
        var th = new TimeHistory(righe.Count - 1) { Period = 1000 };
        for (int r = 1; r < righe.Count; r++)
        {
            th.Timestamps[r - 1] = DateTime.Parse(righe[r][0], culture);
            th.Values[r - 1] = righe[r].Skip(1).Select(v => double.Parse(v, culture)).ToArray();
        }
        var tutto = new IntervalloDateTime(th.Timestamps[0], th.LastTimestamp().AddMilliseconds(th.Period));
        string Livelli(IEnumerable<double> l) => string.Join(" ", l.Select(v => v.ToString("0.0", culture)));
        switch (args[2])
        {
            case "runningleq":
                // Running Leq of the band sum, shown at the end of each minute.
                var leq = MiriLia.NsModules.NsAnalysisBase.CalcolaRunningLeq(th.GetWideBand(bande.ToArray()), new List<IntervalloDateTime>());
                Console.WriteLine("running Leq: " + string.Join(", ", Enumerable.Range(0, leq.Count).Where(k => k % 60 == 59).Select(k => $"{leq.Timestamps[k]:HH:mm:ss} {leq.Values[k][0].ToString("0.0", culture)}")));
                break;
            case "fasce":
                // Leq of the band sum per minute in the day (06-22) and night (22-06) bands, per day.
                foreach (var fo in new[] { new FasciaOraria { Name = "giorno", Inizio = TimeSpan.FromHours(6), Fine = TimeSpan.FromHours(22) }, new FasciaOraria { Name = "notte", Inizio = TimeSpan.FromHours(22), Fine = TimeSpan.FromHours(6) } })
                    foreach (var p in MiriLia.NsModules.NsAnalysisBase.GetLeqPerPeriodo(th.GetWideBand(bande.ToArray()), 60, 60000, tutto, fo, new List<IntervalloDateTime>()))
                        Console.WriteLine(p == null ? $"{fo.Name}: no full window" : $"{p.DataEFascia}: " + string.Join(", ", p.TimeHistory.Timestamps.Zip(p.TimeHistory.Values, (t, v) => $"{t:HH:mm:ss} {v[0].ToString("0.0", culture)}")) + $" (max {p.MaxRumore.ToString("0.0", culture)})");
                break;
            case "logsum":
                // Energy sum of each band over the file, as a level.
                var somme = MiriLia.NsModules.NsAnalysisBase.SommaLogaritmica(th, new List<double>(), bande);
                Console.WriteLine("energy sum per band: " + Livelli(somme.Select(e => 10 * Math.Log10(e))));
                break;
            case "spectra":
                // Minimum, maximum, arithmetic and energy mean spectra over the file; minimum spectrum of the first minute.
                var spettri = MiriLia.NsModules.SpettriMedi.GetSpettri(th, new List<IntervalloDateTime> { tutto }, bande, MiriLia.NsModules.UnitàDiMisura.UDM_dB, new List<IntervalloDateTime>());
                foreach (var sp in spettri)
                    Console.WriteLine($"{sp.Key}: {Livelli(sp.Value.Select(v => v.Item2))}");
                var minimo = MiriLia.NsModules.SpettriMedi.GetSpettroMinimo(th, 0, 60, bande, MiriLia.NsModules.UnitàDiMisura.UDM_dB, true, null);
                Console.WriteLine($"Minimo, first minute: {Livelli(minimo[SpettriMediEnum.Minimo].Select(v => v.Item2))}");
                break;
            case "minsonogram":
                // Minimum over the 10 s from each row (rows where it changes), and that sonogram filtered to the bands standing 10 dB above their neighbours.
                var sonogramma = MiriLia.NsModules.SpettriMedi.CalcolaSonogrammaDeiMinimi(new MiriLia.NsModules.SpettroDeiMinimiParam
                {
                    Serie = th, Intervalli = new List<IntervalloDateTime> { tutto }, Omc = new MiriLia.NsModules.Db.OctaveMeasureDoc { period = 1000, bands = bande },
                    Durata = TimeSpan.FromSeconds(10), UseAllTimeStamps = true, UnitàDiMisura = MiriLia.NsModules.UnitàDiMisura.UDM_dB,
                }, new List<IntervalloDateTime>());
                var filtrato = MiriLia.NsModules.SpettriMedi.FiltraSonogramma(new MiriLia.NsModules.FiltriSonogrammaParam { Serie = sonogramma, ValoreSpicco = 10, Bands = bande });
                foreach (var k in Enumerable.Range(0, sonogramma.Count).Where(k => k == 0 || !sonogramma.Values[k].SequenceEqual(sonogramma.Values[k - 1])))
                    Console.WriteLine($"{sonogramma.Timestamps[k]:HH:mm:ss} min {Livelli(sonogramma.Values[k])} filtered {Livelli(filtrato.Values[k])}");
                break;
            case "globals":
                // A, C and Z globals of the energy mean spectrum, through the curve files a-weighting.txt and c-weighting.txt.
                var media = MiriLia.NsModules.SpettriMedi.GetSpettri(th, new List<IntervalloDateTime> { tutto }, bande, MiriLia.NsModules.UnitàDiMisura.UDM_dB, null)[SpettriMediEnum.MediaInterna].Select(v => v.Item2).ToList();
                var curve = new[] { "A", "C" }.ToDictionary(c => c, c => new MiriLia.NsModules.Ponderazione(c, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1]))!, c.ToLowerInvariant() + "-weighting.txt")));
                var globali = MiriLia.NsModules.SpettriMedi.CalcolaGlobali(media, bande, curve, new() { ["A"] = true, ["C"] = true, ["Z"] = true, ["User"] = false }, new List<int>(), "Z", MiriLia.NsModules.UnitàDiMisura.UDM_dB, MiriLia.NsModules.Db.ScalaGrafica.Log, false);
                Console.WriteLine($"spectrum {Livelli(media)}: " + string.Join(" ", globali.ToLabelArray().Zip(globali.ToArray(), (n, v) => $"{n} {v.ToString("0.0", culture)}")));
                break;
            default:
                Console.WriteLine($"unknown job {args[2]}");
                return 1;
        }
        break;
    }
    case "fascia":
        // The time band (name=start-end hours) holding the instant, and that band's start and end for its day.
        var fasce = args.Skip(2).Select(a => a.Split('=', '-')).Select(p => new FasciaOraria { Name = p[0], Inizio = TimeSpan.FromHours(int.Parse(p[1], culture)), Fine = TimeSpan.FromHours(int.Parse(p[2], culture)) }).ToList();
        var istante = DateTime.Parse(args[1], culture);
        var fascia = FasciaOraria.GetFasciaOraria(istante, fasce);
        Console.WriteLine(fascia == null ? "no band" : $"{fascia.Name}: {fascia.DayStart(istante):s} - {fascia.DayEnd(istante):s}");
        break;
    case "reverb":
    {
        // reverb <dB/s> <floor dB>: T20/T30/EDT per band of a made decay (90 dB for 1 s, falling at dB/s to the floor, 10 ms rows) and the Lundeby limit; floor 90: no decay
        double pendenza = double.Parse(args[1], culture), fondo = double.Parse(args[2], culture);
        var t0 = new DateTime(2024, 1, 1, 10, 0, 0);
        int nDec = (int)Math.Round((90 - fondo) / pendenza * 100);
        var livelli = Enumerable.Repeat(fondo, 100).Concat(Enumerable.Repeat(90.0, 100)).Concat(Enumerable.Range(0, nDec).Select(i => 90 - pendenza * i / 100)).Concat(Enumerable.Repeat(fondo, 100)).ToArray();
        var bande = new List<double> { 500, 1000 };
        var th = new TimeHistory(livelli.Length) { Period = 10, Name = "rev" };
        for (int i = 0; i < livelli.Length; i++) { th.Timestamps[i] = t0.AddMilliseconds(10 * i); th.Values[i] = [livelli[i], livelli[i]]; }
        var rev = new MiriLia.NsModules.Reverberation(5);
        var impostazioni = new MiriLia.NsModules.ReverberationSettings();
        foreach (var settore in new[] { MiriLia.NsModules.Db.SettoriDecadimento.T20, MiriLia.NsModules.Db.SettoriDecadimento.T30, MiriLia.NsModules.Db.SettoriDecadimento.EDT })
        {
            var dec = rev.GetDecayIntervals(th, bande, MiriLia.NsModules.Db.DecayType.Source, 0, impostazioni, settore);
            Console.WriteLine($"{settore}: " + (dec.Count == 0 ? "no decay" : "") + string.Join(" ", dec.Select((d, b) => $"{bande[b]} Hz {(d.DecayLine.TryGetValue(bande[b], out var retta) ? retta.TempoDiRiverbero.ToString("0.###", culture) + " ms" : "-")}")) + (dec.Count > 0 ? $" ({dec[0].DecayType})" : ""));
        }
        // The steady part is masked out, so the backward integration runs on the background and the decay.
        var limite = rev.GetBackwardIntegrationLimit(th, 0, [new IntervalloDateTime(t0.AddSeconds(1), t0.AddSeconds(1.99))]);
        Console.WriteLine($"Lundeby limit: row {limite.iLimiteFondo} ({(limite.iLimiteFondo >= 0 ? (th.Timestamps[limite.iLimiteFondo] - t0).TotalSeconds.ToString(culture) : "-")} s), floor {limite.residuoCumulato.ToString("0.0", culture)} dB{(nDec > 0 ? $"; decay meets the floor at row {200 + nDec}" : "")}");
        break;
    }
    case "impulse":
    {
        // impulse <dB/s> <floor dB>: T20/T30/EDT of a made impulse response (floor for 0.5 s, then 90 dB falling at dB/s to the floor, 10 ms rows)
        double pendenza = double.Parse(args[1], culture), fondo = double.Parse(args[2], culture);
        var t0 = new DateTime(2024, 1, 1, 10, 0, 0);
        int nDec = (int)Math.Round((90 - fondo) / pendenza * 100);
        var livelli = Enumerable.Repeat(fondo, 50).Concat(Enumerable.Range(0, nDec).Select(i => 90 - pendenza * i / 100)).Concat(Enumerable.Repeat(fondo, 50)).ToArray();
        var th = new TimeHistory(livelli.Length) { Period = 10, Name = "ir" };
        for (int i = 0; i < livelli.Length; i++) { th.Timestamps[i] = t0.AddMilliseconds(10 * i); th.Values[i] = [livelli[i]]; }
        var rev = new MiriLia.NsModules.Reverberation(5);
        var trovato = rev.GetSingleDecayIntervals(th, MiriLia.NsModules.Db.DecayType.Impulse);
        var dec = rev.GetSingleDecayIntervalsImpulse(th, trovato);
        Console.WriteLine($"{dec.DecayType} decay {(dec.Intervallo.Start - t0).TotalSeconds.ToString(culture)}-{(dec.Intervallo.End - t0).TotalSeconds.ToString(culture)} s, max {dec.Valori.Max.ToString(culture)} dB");
        foreach (var settore in new[] { MiriLia.NsModules.Db.SettoriDecadimento.T20, MiriLia.NsModules.Db.SettoriDecadimento.T30, MiriLia.NsModules.Db.SettoriDecadimento.EDT })
        {
            var tratto = th.Filtra(dec.Valori.Settori[settore], false, false);
            rev.CalcolaTempiDiRiverbero(dec, 1000, dec.DecayType, settore, tratto.Timestamps.Select(ts => ts.ToOADate()).ToArray(), tratto.FirstValues.ToArray());
            Console.WriteLine($"{settore}: {dec.DecayLine[1000].TempoDiRiverbero.ToString("0.###", culture)} ms");
        }
        break;
    }
    case "insulation":
    {
        // insulation <file>: single-number DnT,w and L'nT,w of a partition from third-octave rows "band DnT L'nT airborne-ref impact-ref" (reference curve shift by a stand-in)
        var righe = File.ReadLines(args[1]).Where(r => r.Length > 0 && r[0] != '#').Select(r => r.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, culture)).ToArray()).ToArray();
        var bande = righe.Select(r => r[0]).ToArray();
        var divisorio = new MiriLia.NsModules.IndexesContainerBase();
        divisorio.Indexes.Bands = bande;
        divisorio.Indexes.AddValue(IndexEnum.DNT, righe.Select(r => r[1]).ToArray());
        divisorio.Indexes.AddValue(IndexEnum.LprimoNT, righe.Select(r => r[2]).ToArray());
        var valori = MiriLia.NsModules.InsulationIndexes.GetIndexValues(System.Reflection.DispatchProxy.Create<MiriLia.NsModules.Interfaces.IAnalysisInsulation, AnalisiIsolamento>(),
            righe.ToDictionary(r => r[0], r => new MiriLia.NsModules.InsulationReferenceValues { Third = r[3] }), righe.ToDictionary(r => r[0], r => new MiriLia.NsModules.InsulationReferenceValues { Third = r[4] }), divisorio, bande);
        foreach (var (indice, v) in valori)
        {
            Console.WriteLine($"{indice},w: {v.valueC[0].ToString(culture)} dB (reference shifted by {(v.valueC[0] - righe.First(r => r[0] == 500)[indice == IndexEnum.DNT ? 3 : 4]).ToString("+0;-0;0", culture)} dB, unfavourable deviations {v.neqC.ToString(culture)} dB)");
        }
        break;
    }
    case "building":
        // Indexes to review for the partition of an apartment of building class args[1], under a standard with
        // limits for classes A and B: the measured DnT (51.5 dB) checked against that class's limits.
        var normativa = new MiriLia.NsModules.NormativaBuilding { Name = "DPCM 5/12/97", Indexes = [
            new() { Key = IndexEnum.DNT, Limits = [new() { ClassId = "A", Value = 50 }, new() { ClassId = "B", Value = 55 }] },
            new() { Key = IndexEnum.LprimoNT, Limits = [new() { ClassId = "A", Value = 63 }] }] };
        var parete = new MiriLia.NsModules.BuildingPartition { Name = "P1" };
        parete.Indexes.Bands = [500, 1000];
        parete.Indexes.AddValue(IndexEnum.DNT, [48, 52]);
        parete.Indexes.Values[IndexEnum.DNT].Value = 51.5;
        var appartamento = new MiriLia.NsModules.Apartment { Name = "A1", ClasseEdificioId = args[1], Rooms = [new MiriLia.NsModules.Room { Name = "R1", Partitions = [parete] }] };
        appartamento.InitIndexes(new() { { IndexEnum.DNT, "DnT,w" } }, new() { { 500, 52 }, { 1000, 55 } }, [], normativa);
        foreach (var r in parete.IndexesReview)
        {
            Console.WriteLine($"{r.Description}: value {(r.Values.Length > 0 ? r.Value.ToString(culture) : "-")} limit {r.Limit?.ToString(culture)} {r.Compliance?.ToString() ?? "not measured"}");
        }
        break;
    case "certificates":
        // One instrument per argument, its one-year certificate expiring in that many days; 30-day early warning.
        var strumenti = args.Skip(1).Select(d => new MiriLia.RavenDb.Entities.StrumentoMisurazione { SerialNumber = d, CertificatoTaratura = "cert-" + d, DataCertificatoTaratura = DateTime.Now.AddDays(int.Parse(d, culture) - 365), DurataCertificatoTimeSpan = TimeSpan.FromDays(365) }).ToList();
        var avvisi = new MiriLia.NsUtility.Config.NotificationsSettings { EarlyNotificationEnabled = true, FirstNotificationTime = 30, ReNotificationPeriod = 7, EarlyReNotificationPeriod = 7 };
        var (inScadenza, scaduti) = MiriLia.NsModules.Certificates.CheckCertificateExpiration(avvisi, new List<MiriLia.NsModules.Legacy.SistemiDiMisura> { new() { StrumentiMisurazione = strumenti } });
        Console.WriteLine($"expiring: [{string.Join(", ", inScadenza.Select(x => x.SerialNumber))}] expired: [{string.Join(", ", scaduti.Select(x => x.SerialNumber))}]");
        break;
    default:
        Console.WriteLine($"unknown command {args[0]}");
        return 1;
}
return 0;

// A session named "misura" of one LAeq value (dB, as text) a second from t0.
MiriLia.NsModules.Dl5 Sessione(long t0, string[] dB) => new MiriLia.NsModules.Dl5
{
    name = "misura", minTimestamp = DateTime.UnixEpoch.AddMilliseconds(t0), maxTimestamp = DateTime.UnixEpoch.AddMilliseconds(t0 + 1000 * (dB.Length - 1)),
    singleMeasures = new MiriLia.NsModules.Singlemeasures
    {
        config = new[] { new MiriLia.NsModules.SingleMeasureConfig { measureId = "m1", label = "LAeq", pond = "A", period = 1000 } },
        values = dB.Select((v, i) => new MiriLia.NsModules.SingleMeasureValue { timestamp = t0 + 1000 * i, data = new() { ["m1"] = double.Parse(v, culture) } }).ToArray(),
    },
};
