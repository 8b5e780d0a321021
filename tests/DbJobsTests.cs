/*
 * Exercises the project and time-series store end to end: projects built from hand-made sessions
 * are saved, duplicated, exported, imported and removed, and their measure series, attachments and
 * notifications are read back. Session builds each input from the fixed base instant T0, so
 * expected timestamps can be written with At. Unique gives every project a fresh name, so tests
 * sharing one database pick out their own records by prefix. Levels reads back the first column of
 * a stored LAeq series and is the common check that values survived each step.
 */
using MiriLia.NsModules;
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using Raven.Client.Documents.Session;
using Xunit;

public class DbJobsTests
{
    /// <summary>
    /// Base instant in Unix milliseconds. Sample timestamps are T0 plus an offset, and At turns the
    /// same offset into a DateTime on the UTC epoch, so At(1500) is the instant of the sample
    /// stored at T0 + 1500.
    /// </summary>
    static readonly long T0 = new DateTimeOffset(2024, 1, 1, 10, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
    static DateTime At(int ms) => DateTime.UnixEpoch.AddMilliseconds(T0 + ms);

    // A session of one LAeq value every periodMs; report levels, when given, as a second measure.
    static Dl5 Session(string name, int periodMs, double[] levels, double[] report = null) => new Dl5
    {
        name = name, minTimestamp = At(0), maxTimestamp = At(periodMs * (levels.Length - 1)),
        singleMeasures = new Singlemeasures
        {
            config = new[] { new SingleMeasureConfig { measureId = "m1", label = "LAeq", pond = "A", period = periodMs } },
            values = levels.Select((v, i) => new SingleMeasureValue { timestamp = T0 + periodMs * i, data = new() { ["m1"] = v } }).ToArray(),
        },
        reportMeasures = report == null ? null : new Singlemeasures
        {
            config = new[] { new SingleMeasureConfig { measureId = "r1", label = "LAeqR", pond = "A", period = 60000 } },
            values = report.Select((v, i) => new SingleMeasureValue { timestamp = T0 + 60000 * i, data = new() { ["r1"] = v } }).ToArray(),
        },
    };

    /// <summary>
    /// Appends eight hex characters of a new GUID to the prefix, so names from repeated runs do not
    /// clash and StartsWith(name) finds only this run's projects, including a copy named name + "
    /// copia".
    /// </summary>
    static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Reads the measure's LAeq series with a period argument of 0 and keeps the first value of
    /// each row, giving one level per stored sample.
    /// </summary>
    static double[] Levels(string measureId) => TimeSerie.GetTimeHistoryByDocId4(measureId, "LAeq", 0).Values.Select(v => v[0]).ToArray();

    [Fact]
    public void Project_Saved_Duplicated_Listed_Removed()
    {
        string name = Unique("prj");
        // NewProject returns the new project's id; the single session yields one document holding
        // one single measure.
        string id = ProjectManager.NewProject(new Project { Name = name }, new List<Dl5> { Session("m", 1000, new[] { 50.0 }) });
        var p = ProjectManager.LoadProject(id);
        p.Descrizione = "rilievo";
        Assert.True(ProjectManager.SaveProject(p));
        // Reloading confirms that SaveProject stored the change, not just that the loaded object
        // holds it.
        Assert.Equal("rilievo", ProjectManager.LoadProject(id).Descrizione);

        Assert.True(ProjectManager.DuplicaProgetto(id, new Project { Name = name + " copia" }));
        // Both the original and the copy start with name; ordering by name puts the original first
        // because its name is a prefix of the copy's.
        var listed = ProjectManager.GetAllProjects(true).Where(x => x.Name.StartsWith(name)).Select(x => x.Name).OrderBy(n => n);
        Assert.Equal(new[] { name, name + " copia" }, listed);
        Assert.DoesNotContain(ProjectManager.GetAllProjects(false), x => x.Name.StartsWith(name)); // not demo projects

        // The measure id is read from the loaded project before removal, while that project can
        // still be loaded.
        string measureId = p.Documents.Single().SingleMeasures.Single().Id;
        ProjectManager.RemoveProject(ProjectManager.LoadProject(id));
        Assert.Null(ProjectManager.LoadProject(id));
        // The copy still lists the measure; it goes with the copy.
        Assert.NotNull(ProjectManager.GetMeasureDoc<MeasureDoc>(measureId));
        // After the original is removed only the copy still matches the prefix, and Assert.Single
        // returns it.
        var copia = Assert.Single(ProjectManager.GetAllProjects(true), x => x.Name.StartsWith(name));
        ProjectManager.RemoveProject(ProjectManager.LoadProject(copia.Id));
        // Once the last project that listed the measure is removed, its measure document is gone
        // as well.
        Assert.Null(ProjectManager.GetMeasureDoc<MeasureDoc>(measureId));
    }

    [Fact]
    public void Export_ThenImport_GivesANewProjectWithTheMeasuresAndTheirSeries()
    {
        string name = Unique("exp");
        string id = ProjectManager.NewProject(new Project { Name = name }, new List<Dl5> { Session("m", 1000, new[] { 60.0, 70.0 }, new[] { 65.0 }) });
        // ExportProject returns a file path; its directory is the export folder, which
        // ImportProject reads and the finally block deletes.
        string folder = Path.GetDirectoryName(ProjectManager.ExportProject(ProjectManager.LoadProject(id)));
        try
        {
            // A project called name already exists, so the imported one is named name + " 1".
            Assert.Equal(name + " 1", ProjectManager.ImportProject(folder));
            var imported = ProjectManager.GetAllProjects(true).Single(x => x.Name == name + " 1");
            var doc = ProjectManager.LoadProject(imported.Id).Documents.Single();
            var original = ProjectManager.LoadProject(id).Documents.Single();
            // The imported measures get new ids yet carry the same series, for the single measure
            // and for the report measure alike.
            Assert.NotEqual(original.SingleMeasures.Single().Id, doc.SingleMeasures.Single().Id);
            Assert.Equal(new[] { 60.0, 70.0 }, Levels(doc.SingleMeasures.Single().Id));
            Assert.NotEqual(original.ReportMeasures.Single().Id, doc.ReportMeasures.Single().Id);
            Assert.Equal(new[] { 65.0 }, Levels(doc.ReportMeasures.Single().Id));
        }
        finally { Directory.Delete(folder, true); }
    }

    // A configured measure without samples stores no series, and the import goes on with the others.
    [Fact]
    public void Import_AMeasureWithoutSamples_TheOtherMeasuresKeepTheirSeries()
    {
        var dl5 = Session("e", 1000, new[] { 50.0, 55.0 });
        // Puts a LAmax measure m0 ahead of m1. No sample carries data for m0, so SingleMeasures[1]
        // is the LAeq measure, whose series must still be stored.
        dl5.singleMeasures.config = new[] { new SingleMeasureConfig { measureId = "m0", label = "LAmax", pond = "A", period = 1000 }, dl5.singleMeasures.config[0] };
        var doc = ProjectManager.LoadProject(ProjectManager.NewProject(new Project { Name = Unique("emp") }, new List<Dl5> { dl5 })).Documents.Single();
        Assert.Equal(new[] { 50.0, 55.0 }, Levels(doc.SingleMeasures[1].Id));
    }

    // A third-octave of 34 bands is stored in two parts, t1[0] and t1[1]; the import writes them back as they were.
    [Fact]
    public void Export_ThenImport_ASpectrumInTwoPartsKeepsItsBands()
    {
        var dl5 = Session("t", 250, new[] { 60.0 });
        // The band labels are 125, 250 … 4250 and the only row holds the values 0 to 33, so a
        // reordered or lost part shows up in the comparison.
        dl5.thirdOctaveMeasures = new Octavemeasures
        {
            config = new[] { new OctaveMeasureConfig { measureId = "t1", period = 250, bands = Enumerable.Range(0, 34).Select(i => (125 * (i + 1)).ToString()).ToArray() } },
            values = new[] { new OctaveMeasureValue { timestamp = T0, data = new() { ["t1"] = Enumerable.Range(0, 34).Select(i => (double?)i).ToList() } } },
        };
        string name = Unique("spc");
        string folder = Path.GetDirectoryName(ProjectManager.ExportProject(ProjectManager.LoadProject(ProjectManager.NewProject(new Project { Name = name }, new List<Dl5> { dl5 }))));
        try
        {
            Assert.Equal(name + " 1", ProjectManager.ImportProject(folder));
            var imported = ProjectManager.GetAllProjects(true).Single(x => x.Name == name + " 1");
            var m = ProjectManager.LoadProject(imported.Id).Documents.Single().thirdOctaveMeasures.Single();
            // Read with period 250 and the octave flag set, the single row must list all 34 values
            // in band order.
            var row = Assert.Single(TimeSerie.GetTimeHistoryByDocId4(m.Id, m.Name, 250, octave: true).Values);
            Assert.Equal(Enumerable.Range(0, 34).Select(i => (double)i), row);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void Series_FirstAndLastTimestamp_Period_AndARangeRead()
    {
        string id = ProjectManager.NewProject(new Project { Name = Unique("ser") }, new List<Dl5> { Session("s", 500, new[] { 60.0, 70.0, 65.0, 62.0 }) });
        string m = ProjectManager.LoadProject(id).Documents.Single().SingleMeasures.Single().Id;
        // Four samples 500 ms apart: the first is at At(0) and the last at At(500 × 3) = At(1500).
        Assert.Equal(At(0), TimeSerie.FirstTimeStamp(m, "LAeq"));
        Assert.Equal(At(1500), TimeSerie.LastTimeStamp(m, "LAeq"));
        // GetPeriodo takes an open session, which CloseSession closes afterwards.
        var s = (IDocumentSession)TimeSerie.OpenSession();
        Assert.Equal(TimeSpan.FromMilliseconds(500), TimeSerie.GetPeriodo(s, m, "LAeq[0]", "MeasureDocs"));
        // The session holds no octave measures, and the lookup in the OctaveMeasureDocs collection
        // gives TimeSpan.Zero.
        Assert.Equal(TimeSpan.Zero, TimeSerie.GetPeriodo(s, m, "LAeq[0]", "OctaveMeasureDocs"));
        TimeSerie.CloseSession(s);

        // The range At(500) to At(1500) keeps both ends, so the samples at 500, 1000 and 1500 ms
        // come back as 70, 65 and 62, and the result keeps the 500 ms period.
        var range = TimeSerie.GetTimeHistoryByDocId5(m, "LAeq", new[] { new IntervalloDateTime(At(500), At(1500)) });
        Assert.Equal(new[] { 70.0, 65.0, 62.0 }, range.Values.Select(v => v[0]));
        Assert.Equal(500, range.Period);
    }

    // Octave and third-octave measures, loaded as MeasureDoc by SaveProject, keep their bands and series.
    [Fact]
    public void Project_SavedTwice_OctaveMeasuresKeepBandsAndSeries_AndTheDbIsListed()
    {
        var dl5 = Session("b", 250, new[] { 60.0, 61, 62, 63 });
        // Builds n bands labelled 125, 250 … and four rows 250 ms apart, with row i holding n
        // copies of 50 + i.
        Octavemeasures Spectra(string m, int n) => new()
        {
            config = new[] { new OctaveMeasureConfig { measureId = m, period = 250, bands = Enumerable.Range(0, n).Select(i => (125 * (i + 1)).ToString()).ToArray() } },
            values = Enumerable.Range(0, 4).Select(i => new OctaveMeasureValue { timestamp = T0 + 250 * i, data = new() { [m] = Enumerable.Repeat((double?)50 + i, n).ToList() } }).ToArray(),
        };
        (dl5.octaveMeasures, dl5.thirdOctaveMeasures) = (Spectra("o1", 4), Spectra("t1", 34));
        string id = ProjectManager.NewProject(new Project { Name = Unique("oct") }, new List<Dl5> { dl5 });
        // Loading and saving twice must leave the octave documents, bands and series as NewProject
        // wrote them.
        for (int i = 0; i < 2; i++) Assert.True(ProjectManager.SaveProject(ProjectManager.LoadProject(id)));
        var doc = ProjectManager.LoadProject(id).Documents.Single();
        foreach (var (m, n) in new[] { (doc.octaveMeasures.Single(), 4), (doc.thirdOctaveMeasures.Single(), 34) })
        {
            Assert.Equal(n, TimeSerie.GetDocMisura<OctaveMeasureDoc>(m.Id).bands.Count);
            // FirstTimeStamp with the octave flag set reads the spectrum series, whose first row
            // is at At(0).
            Assert.Equal(At(0), TimeSerie.FirstTimeStamp(m.Id, m.Name, true));
            Assert.Equal(4, TimeSerie.GetTimeHistoryByDocId4(m.Id, m.Name, 250, octave: true).Count);
        }
        Assert.Equal(new[] { 60.0, 61, 62, 63 }, Levels(doc.SingleMeasures.Single().Id));
        // GetDbNames on the server URL must list the database the tests write to.
        Assert.Contains(SessionBase.DbName, TimeSerie.GetDbNames(SessionBase.DbUrl, null));
    }

    [Fact]
    public void Fft_StoredAsAttachmentOfItsMeasure_ReadBack_AndAMeasureWithoutOneGivesNoRows()
    {
        var dl5 = Session("f", 1000, new[] { 40.0 });
        dl5.FFTMeasures = new FFTmeasures
        {
            config = new[] { new OctaveMeasureConfig { measureId = "f1", period = 1000, bands = new[] { "2.5" } } },
            values = new[] { new OctaveMeasureValue { timestamp = T0, data = new() { ["f1"] = new List<double?> { 30, null, 25 } } } },
        };
        // NewProject runs under Italian culture, where the decimal separator is a comma, so band
        // "2.5" must still give a band_step of 2.5. The finally block restores the culture even if
        // the call throws.
        var cultura = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("it-IT"); // a decimal comma
        Document doc;
        try { doc = ProjectManager.LoadProject(ProjectManager.NewProject(new Project { Name = Unique("fft") }, new List<Dl5> { dl5 })).Documents.Single(); }
        finally { System.Globalization.CultureInfo.CurrentCulture = cultura; }
        Assert.Equal(2.5, ProjectManager.GetMeasureDoc<OctaveMeasureDoc>(doc.FFTMeasures.Single().Id).band_step);
        var fft = Assert.Single(TimeSerie.GetFFTByDocId(doc.FFTMeasures.Single().Id, "f1"));
        Assert.Equal(At(0), fft.Timestamp);
        // The null value in the stored spectrum comes back as NaN.
        Assert.Equal(new[] { 30, double.NaN, 25 }, fft.Values);
        // Asking for f1 under the single measure's id finds no FFT and gives an empty result.
        Assert.Empty(TimeSerie.GetFFTByDocId(doc.SingleMeasures.Single().Id, "f1"));
    }

    [Fact]
    public void Attachment_Stored_ReadBack_Downloaded_Removed()
    {
        // A project with no sessions is enough, because the attachment is stored against the
        // project id.
        string id = ProjectManager.NewProject(new Project { Name = Unique("att") }, null);
        string file = Path.GetTempFileName();
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            TimeSerie.AddAllegato(id, "nota", file);
            Assert.Equal(new byte[] { 1, 2, 3 }, TimeSerie.GetAttachment(id, "nota"));
            var files = new Dictionary<string, string>();
            // DownloadAllAttachment writes each attachment into folder and records its path in
            // files under the key id_name.
            TimeSerie.DownloadAllAttachment(id, folder, files);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(files[id + "_nota"]));
            TimeSerie.RemoveAllegato(id, "nota");
            // A removed attachment reads back as empty, not null.
            Assert.Empty(TimeSerie.GetAttachment(id, "nota"));
        }
        finally { File.Delete(file); Directory.Delete(folder, true); }
    }

    [Fact]
    public void Notifications_ReadNewestFirst_WithinTheRange()
    {
        string tag = Unique("n");
        var t = new DateTime(2001, 1, 1, 12, 0, 0);
        // The entries are added out of time order: a at the start, b two minutes later and c one
        // minute later.
        Notifications.AddNotification(new NotificationEntry(tag + "a", t, NotificationType.Info));
        Notifications.AddNotification(new NotificationEntry(tag + "b", t.AddMinutes(2), NotificationType.Error));
        Notifications.AddNotification(new NotificationEntry(tag + "c", t.AddMinutes(1), NotificationType.Warning));
        // The range starts one second after a, so a is left out, and it ends exactly at b, which
        // is kept; the tag filter drops notifications from other runs.
        var read = Notifications.GetAll(t.AddSeconds(1), t.AddMinutes(2)).Where(n => n.Message.StartsWith(tag)).ToList();
        // Newest first, so b comes before c.
        Assert.Equal(new[] { tag + "b", tag + "c" }, read.Select(n => n.Message));
        Assert.Equal(new[] { NotificationType.Error, NotificationType.Warning }, read.Select(n => n.Type));
    }
}
