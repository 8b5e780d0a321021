// The library's start: runs the jobs of the four folders on the input it is given.
using System.Globalization;
using Galdetix.Ns1.Dodl2Dl5;
using MiriLia.NsUtility;

var culture = CultureInfo.InvariantCulture;
// A wrong or empty argument prints the error the library's own code gives.
AppDomain.CurrentDomain.UnhandledException += (_, e) => { Console.Error.WriteLine(((Exception)e.ExceptionObject).Message); Environment.Exit(1); };
if (args.Length == 0)
{
    Console.WriteLine("commands: pattern <index> | bytes <value> | percentile <fraction> <values...> | dbsum <dB> <dB> | unixtime <ms> [zone] | colour <png-out> | store <name> | field <tag> | fieldtype <name> | fieldcopy <code> | graphql <url> <query> [token] | fascia <instant> <name=HH-HH>... | certificates <days-to-expiry>... | license <user> [module] | project <name> <dB>... | building <class> | views <name>...");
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
            Console.WriteLine($"{args[1]}: {joined.Width}x{joined.Height}, colour {System.Drawing.ColorTranslator.ToHtml(colour)}, contrast {System.Drawing.ColorTranslator.ToHtml(ColorManager.GetMaxContrast(colour))}");
        }
        break;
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
    case "graphql":
        // Sends the query with the library's GraphQL helper and prints the response data as JSON.
        var gql = await MiriLia.NsUtility.GraphQL.SendGraphQLQuery<object>(args[2], args[1], args.Length > 3 ? args[3] : "");
        Console.WriteLine(gql.Data);
        break;
    case "project":
    {
        // project <name> <LAeq dB>...: a session of one value a second stored in a new project, then read back.
        long t0 = 1704103200000;
        var sessione = new MiriLia.NsModules.Dl5
        {
            name = "misura", minTimestamp = DateTime.UnixEpoch.AddMilliseconds(t0), maxTimestamp = DateTime.UnixEpoch.AddMilliseconds(t0 + 1000 * (args.Length - 3)),
            singleMeasures = new MiriLia.NsModules.Singlemeasures
            {
                config = new[] { new MiriLia.NsModules.SingleMeasureConfig { measureId = "m1", label = "LAeq", pond = "A", period = 1000 } },
                values = args.Skip(2).Select((v, i) => new MiriLia.NsModules.SingleMeasureValue { timestamp = t0 + 1000 * i, data = new() { ["m1"] = double.Parse(v, culture) } }).ToArray(),
            },
        };
        var idProgetto = MiriLia.NsModules.ProjectManager.NewProject(new MiriLia.NsModules.Db.Project { Name = args[1] }, new List<MiriLia.NsModules.Dl5> { sessione });
        var misura = MiriLia.NsModules.ProjectManager.LoadProject(idProgetto).Documents.Single().SingleMeasures.Single();
        var serie = MiriLia.NsModules.Db.TimeSerie.GetTimeHistoryByDocId4(misura.Id, "LAeq", 1000);
        var running = MiriLia.NsModules.NsAnalysisBase.CalcolaRunningLeq(serie, new List<IntervalloDateTime>());
        Console.WriteLine($"{idProgetto} {misura.Id}: {string.Join(" ", serie.Values.Select(v => v[0].ToString(culture)))}; running Leq {running.Values[serie.Count - 1][0].ToString("0.0", culture)}");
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
    case "views":
        // views <name>...: the project's views cloned and put in alphanumeric order (numbers by value).
        var viste = args.Skip(1).Select(n => (MiriLia.NsModules.Db.Vista)new MiriLia.NsModules.Db.Vista { Name = n }.Clone()).ToList<IAlphaNumericComparer>();
        viste.Sort(new AlphaNumericComparer());
        Console.WriteLine(string.Join(" ", viste.Select(v => v.Name)));
        break;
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
