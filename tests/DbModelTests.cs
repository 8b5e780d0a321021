/*
 * Covers the analysis models and local parsing: the decay regression, storing a session's series
 * through NewProject, and reading instrument text files and WAV recordings through
 * NoiseStudioConnection. It also covers the running Leq, decay detection, view cloning and
 * sorting, source intervals cut by time bands, octave band tables and labels, and per-period Leq
 * and energy sums. Each test builds its input in memory or in a temporary file and checks values
 * worked out by hand, and the comments trace those numbers.
 */
using MiriLia.NsModules;
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using Xunit;

public class DbModelTests
{
    [Fact]
    public void Regressione_DecayOf120dBPerSecond_GivesT60Of500ms()
    {
        // OLE Automation dates count in days, so x adds each time in seconds divided by 86400 to a
        // fixed start.
        double start = new DateTime(2024, 1, 1, 10, 0, 0).ToOADate();
        double[] t = { 0, 0.1, 0.2, 0.3 };
        double[] x = t.Select(s => start + s / 86400).ToArray();
        // The level falls 120 dB per second, so a 60 dB drop takes 0.5 s, and TempoDiRiverbero is
        // expected near 500, read as milliseconds.
        double[] y = t.Select(s => 80 - 120 * s).ToArray();
        double t60val = 0;
        // t60val is passed by reference and set by Regressione alongside the returned line.
        var retta = RettaDiDecadimento.Regressione(x, y, x[0], ref t60val);
        Assert.InRange(t60val, 19.99, 20.01);
        Assert.InRange(retta.TempoDiRiverbero, 499, 501);
    }

    [Fact]
    public void NewProject_StoresTheSessionsSingleMeasureSeries_ReadBackByMeasureDocument()
    {
        var project = new Project { Name = "dbmodel-" + Guid.NewGuid().ToString("N") };
        long t0 = new DateTimeOffset(2024, 1, 1, 10, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        // Three LAeq values, 60, 61 and 62, one second apart; the last is at t0 + 2000, which
        // matches maxTimestamp.
        var dl5 = new Dl5
        {
            name = "misura1",
            createdAt = DateTime.UtcNow, minTimestamp = DateTime.UnixEpoch.AddMilliseconds(t0), maxTimestamp = DateTime.UnixEpoch.AddMilliseconds(t0 + 2000),
            singleMeasures = new Singlemeasures
            {
                config = new[] { new SingleMeasureConfig { measureId = "m1", label = "LAeq", pond = "A", period = 1000 } },
                values = Enumerable.Range(0, 3).Select(i => new SingleMeasureValue { timestamp = t0 + 1000 * i, data = new() { ["m1"] = 60 + i } }).ToArray(),
            },
        };
        string projectId = ProjectManager.NewProject(project, new List<Dl5> { dl5 });
        var doc = Assert.Single(ProjectManager.LoadProject(projectId).Documents);
        var measure = Assert.Single(doc.SingleMeasures);
        // The series is read back with the measure's 1000 ms period.
        var th = TimeSerie.GetTimeHistoryByDocId4(measure.Id, "LAeq", 1000);
        Assert.Equal(new[] { 60.0, 61.0, 62.0 }, th.Values.Select(v => v[0]));
        // The second timestamp is t0 + 1000 ms on the UTC epoch.
        Assert.Equal(DateTime.UnixEpoch.AddMilliseconds(t0 + 1000), th.Timestamps[1]);
    }

    [Fact]
    public void LocalParsing_ReadsAnInstrumentFileThroughTheParser_AndTheProjectStoresItsSeries()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "history.DODL");
        // The header line gives model and serial, a blank line ends the header, and semicolon rows
        // follow under a title row. Rows are 100 ms apart, and the second row leaves LAFp empty.
        File.WriteAllLines(file, new[] { "reference: HD2110 12345", "", "timestamp;LAeq;LAFp", "1704103200000;50.0;55.5", "1704103200100;60.0;", "1704103200200;70.0;57.5" });

        // Casting null to the user type selects the constructor overload; for this file
        // LocalParsing returns exactly one session.
        var dl5 = Assert.Single(new NoiseStudioConnection((NsUtility.NoiseStudioUser?)null).LocalParsing(file));
        // The sound level meter entry carries the model and serial from the reference line.
        var slm = dl5.StrumentiMisurazione.Single(s => s.Strumento == MiriLia.NsModules.Ns1.StrumentazioneEnum.FONOMETRO);
        Assert.Equal(("HD2110", "12345"), (slm.Model, slm.SerialNumber));
        Assert.Equal(new[] { "LAeq", "LAFp" }, dl5.singleMeasures.config.Select(c => c.label));
        var measure = ProjectManager.LoadProject(ProjectManager.NewProject(new Project { Name = "import" }, new List<Dl5> { dl5 })).Documents.Single().SingleMeasures.First();
        // The series is read back with 100 ms, the row spacing.
        Assert.Equal(new[] { 50.0, 60.0, 70.0 }, TimeSerie.GetTimeHistoryByDocId4(measure.Id, "LAeq", 100).Values.Select(v => v[0]));
        // an empty or missing file: the parser writes nothing and no measurement is read
        File.WriteAllText(file, "");
        // Both cases give an empty list, not an exception.
        Assert.Empty(new NoiseStudioConnection((NsUtility.NoiseStudioUser?)null).LocalParsing(file));
        Assert.Empty(new NoiseStudioConnection((NsUtility.NoiseStudioUser?)null).LocalParsing(file + ".missing"));
    }

    [Fact]
    public void LocalParsing_ANegativeOffsetZone_MovesTheTimestampsBack()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "history.DODL");
        // The timezone header of -05:00 sets the connection's TimeZone, and the stored timestamps
        // come out below the ones written in the file.
        File.WriteAllLines(file, new[] { "reference: HD2110 12345", "timezone: -05:00", "", "timestamp;LAeq", "1704103200000;50.0", "1704103200100;60.0" });

        var conn = new NoiseStudioConnection((NsUtility.NoiseStudioUser?)null);
        var dl5 = Assert.Single(conn.LocalParsing(file));
        Assert.Equal(TimeSpan.FromHours(-5), conn.TimeZone.GetUtcOffset(DateTime.UtcNow));
        Assert.True(dl5.singleMeasures.values[0].timestamp < 1704103200000);
    }

    [Fact]
    public void LocalParsing_MissingReadingsStayNull_AndEachHoleIsRepairedOrDroppedInPlace()
    {
        // period 100 ms: the hole at 50 ms would take 100 ms, which the next row holds, so it is dropped; the hole at 200 ms is filled from its neighbours
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "holes.DODL");
        // Rows are at 0, 50, 100, 200 and 300 ms. The 50 and 200 ms rows have both readings empty,
        // and the 100 ms row lacks only LAFp.
        File.WriteAllLines(file, new[] { "reference: HD2110 12345", "period: 100", "", "timestamp;LAeq;LAFp", "1704103200000;50.0;55.0", "1704103200050;;", "1704103200100;60.0;", "1704103200200;;", "1704103200300;70.0;57.0" });

        var values = Assert.Single(new NoiseStudioConnection((NsUtility.NoiseStudioUser?)null).LocalParsing(file)).singleMeasures.values;
        // The 50 ms row is gone, and LAeq at 200 ms is (60 + 70) / 2 = 65.
        Assert.Equal(new double?[] { 50, 60, 65, 70 }, values.Select(v => v.data["LAeq"]));
        // The 100 ms row keeps its missing LAFp as null, while the rebuilt 200 ms row takes 57 for
        // LAFp.
        Assert.Equal(new double?[] { 55, null, 57, 57 }, values.Select(v => v.data["LAFp"]));
    }

    [Fact]
    public void LocalParsingWav_GivesTheRecordingsFormatAndTimeRange()
    {
        // 4000 16-bit mono samples at 8 kHz: half a second
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "rec.wav");
        var w = new BinaryWriter(File.Create(file));
        // A canonical WAV header: the RIFF size is 36 plus the data length, followed by a 16-byte
        // fmt chunk with format 1 (PCM) and one channel.
        w.Write("RIFF"u8); w.Write(36 + 8000); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        // Then 8000 Hz, a byte rate of 16000 = 8000 × 2, a block align of 2 and 16 bits per
        // sample, and finally a data chunk of 8000 zero bytes.
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(8000); w.Write(new byte[8000]);
        // Disposing flushes and closes the file before LocalParsingWav opens it.
        w.Dispose();

        var wav = new NoiseStudioConnection((NsUtility.NoiseStudioUser?)null).LocalParsingWav(file);
        // The id is the file name without its extension, and 8000 bytes / 2 bytes per sample /
        // 8000 Hz = 0.5 s.
        Assert.Equal(("rec", "PCM", 8000, 1, 16, 0.5), (wav.id, wav.data.metadata.Codec, wav.data.metadata.sampleRate, wav.data.metadata.numberOfChannels, wav.data.metadata.bitsPerSample, wav.data.metadata.duration));
        // The time range spans 500, the 0.5 s duration in milliseconds.
        Assert.Equal(500, wav.data.toTimestamp - wav.data.fromTimestamp);
        // A missing file gives null.
        Assert.Null(new NoiseStudioConnection((NsUtility.NoiseStudioUser?)null).LocalParsingWav(file + ".missing"));
    }
}

public class RunningLeqTests
{
    [Fact]
    public void CalcolaRunningLeq_AccumulatesEnergy_AndAMaskedPointCarriesTheLevelForward()
    {
        var t0 = new DateTime(2024, 1, 1, 10, 0, 0);
        // Four levels one second apart, each row holding a single value.
        var th = new TimeHistory(4) { Period = 1000 };
        double[] livelli = { 60, 70, 60, 90 };
        for (int i = 0; i < 4; i++) { th.Timestamps[i] = t0.AddSeconds(i); th.Values[i] = new[] { livelli[i] }; }
        // A zero-length mask at 3 s covers only the 90 dB sample.
        var maschera = new List<IntervalloDateTime> { new IntervalloDateTime(t0.AddSeconds(3), t0.AddSeconds(3)) };
        var leq = NsAnalysisBase.CalcolaRunningLeq(th, maschera);
        // These are energy means. (10^6 + 10^7) / 2 = 5.5 × 10^6 gives 67.40 dB. Adding the third
        // 60 dB sample gives 1.2 × 10^7 / 3 = 4 × 10^6, or 66.02 dB. The masked 90 dB point keeps
        // 66.02.
        Assert.Equal(new[] { 60.0, 67.40, 66.02, 66.02 }, leq.Values.Take(4).Select(v => Math.Round(v[0], 2)));
    }
}

public class ReverberationTests
{
    [Fact]
    public void GetSingleDecayIntervals_FindsTheDecayBetweenTheTwoBackgrounds()
    {
        // 10 ms samples: 1 s of 30 dB background, 1 s of 90 dB source, a 60 dB decay over 0.5 s, 1 s of background.
        var t0 = new DateTime(2024, 1, 1, 10, 0, 0);
        // The decay falls 1.2 dB per 10 ms sample, from 90 to 31.2 dB, between 2 s and 2.49 s.
        var livelli = Enumerable.Repeat(30.0, 100).Concat(Enumerable.Repeat(90.0, 100))
            .Concat(Enumerable.Range(0, 50).Select(i => 90 - 1.2 * i)).Concat(Enumerable.Repeat(30.0, 100)).ToArray();
        var th = new TimeHistory(livelli.Length) { Period = 10 };
        for (int i = 0; i < livelli.Length; i++) { th.Timestamps[i] = t0.AddMilliseconds(10 * i); th.Values[i] = new[] { livelli[i] }; }
        // The decay starts at 2 s, where the source level stops, and must end before the
        // background resumes at 2.5 s.
        var dec = new Reverberation(0.5).GetSingleDecayIntervals(th, DecayType.Source);
        Assert.Equal(DecayType.Source, dec.DecayType);
        Assert.InRange(dec.Intervallo.Start, t0.AddSeconds(2), t0.AddSeconds(2.1));
        Assert.InRange(dec.Intervallo.End, t0.AddSeconds(2.3), t0.AddSeconds(2.5));
        // The sector values for this 60 dB drop must include T30.
        Assert.Contains(SettoriDecadimento.T30, dec.Valori.Settori.Keys);
    }
}

public class DecayTypeTests
{
    /// <summary>
    /// Builds a single-column history with a row every 10 ms.
    /// </summary>
    static TimeHistory Segnale(double[] livelli)
    {
        var th = new TimeHistory(livelli.Length) { Period = 10 };
        for (int i = 0; i < livelli.Length; i++) { th.Timestamps[i] = new DateTime(2024, 1, 1).AddMilliseconds(10 * i); th.Values[i] = new[] { livelli[i] }; }
        return th;
    }

    [Fact]
    public void IdentifyTypeDecay_SourceAfterASteadyLevel_ImpulseAfterQuiet_NoneWithoutA25dBDrop()
    {
        var decadimento = Enumerable.Range(0, 50).Select(i => 90 - 1.2 * i);
        // Source case: 1 s at 30 dB, 1.5 s held at 90 dB, then the 60 dB drop over 0.5 s, then 1 s
        // of background.
        var sorgente = Segnale(Enumerable.Repeat(30.0, 100).Concat(Enumerable.Repeat(90.0, 150)).Concat(decadimento).Concat(Enumerable.Repeat(30.0, 100)).ToArray());
        // Impulse case: the drop from 90 dB follows 1.5 s at 30 dB, with no steady high level
        // before it.
        var impulso = Segnale(Enumerable.Repeat(30.0, 150).Concat(decadimento).Concat(Enumerable.Repeat(30.0, 100)).ToArray());
        // A flat 70 dB signal has no 25 dB drop at all.
        var piatto = Segnale(Enumerable.Repeat(70.0, 300).ToArray());
        var rev = new Reverberation(0.5);
        Assert.Equal(DecayType.Source, rev.IdentifyTypeDecay(sorgente, [1000]));
        Assert.Equal(DecayType.Impulse, rev.IdentifyTypeDecay(impulso, [1000]));
        Assert.Equal(DecayType.None, rev.IdentifyTypeDecay(piatto, [1000]));
    }
}

public class VistaTests
{
    [Fact]
    public void VistaClone_CopiesListsAndRanges_AndViewsSortAlphanumerically()
    {
        var vista = new Vista { Name = "Vista 10", Labels = [new GraphicLabel()], RangeAmplitude = new Intervallo<double> { Start = 20, End = 90 } };
        // Changing the clone's list and range must leave the original's unchanged, so Clone copies
        // both instead of sharing them.
        var copia = (Vista)vista.Clone();
        copia.Labels.Add(new GraphicLabel());
        copia.RangeAmplitude.End = 100;
        Assert.Single(vista.Labels);
        Assert.Equal(90, vista.RangeAmplitude.End);
        vista.IntervalloVisualizzato = new IntervalloDateTime(new DateTime(2024, 1, 1, 10, 0, 0), new DateTime(2024, 1, 1, 11, 0, 0));
        // GetDbVista carries the displayed interval over.
        Assert.Equal(new DateTime(2024, 1, 1, 11, 0, 0), vista.GetDbVista().IntervalloVisualizzato.End);
        var viste = new List<IAlphaNumericComparer> { vista, new Vista { Name = "Vista 9" }, new Vista { Name = "Panoramica" } };
        // AlphaNumericComparer compares runs of digits by value, so Vista 9 sorts before Vista 10,
        // where an ordinal comparison would put Vista 10 first.
        viste.Sort(new AlphaNumericComparer());
        Assert.Equal(["Panoramica", "Vista 9", "Vista 10"], viste.Select(v => v.Name));
    }
}

public class SorgenteTests
{
    [Fact]
    public void Sorgente_ContainsAnEndInside_FiltraClipsToTheFilter_AndBandsJoinAcrossDays()
    {
        var d = new DateTime(2024, 1, 1);
        // The source intervals are 10–12 and 21–23.
        var s = new Sorgente { Intervalli = [new IntervalloDateTime(d.AddHours(10), d.AddHours(12)), new IntervalloDateTime(d.AddHours(21), d.AddHours(23))] };
        // An interval counts when one of its ends falls inside a source interval. 11–13 starts
        // inside 10–12, while 9–13 has neither end inside even though it covers 10–12.
        Assert.True(s.Contains(new IntervalloDateTime(d.AddHours(11), d.AddHours(13))));
        Assert.False(s.Contains(new IntervalloDateTime(d.AddHours(9), d.AddHours(13))));
        Assert.True(s.Contains(d.AddHours(22)));
        Assert.False(s.Contains(d.AddHours(15)));
        // A source with no intervals contains nothing.
        Assert.False(new Sorgente().Contains(d.AddHours(11)));
        // Clipping to 11–22 cuts the first interval to 11–12 and the second to 21–22.
        var filtrati = s.FiltraIntervalli(new IntervalloDateTime(d.AddHours(11), d.AddHours(22)));
        Assert.Equal(new[] { (d.AddHours(11), d.AddHours(12)), (d.AddHours(21), d.AddHours(22)) }, filtrati.Select(i => (i.Start, i.End)));
    }

    [Fact]
    public void IntervalsClippedToDayAndNight_AndJoined_StayInsideTheSourceIntervals()
    {
        var d = new DateTime(2024, 1, 1);
        var s = new Sorgente { Intervalli = [new IntervalloDateTime(d.AddHours(10), d.AddHours(12)), new IntervalloDateTime(d.AddHours(21), d.AddHours(23))] };
        // The day band is 6–22; the night band, 22–6, wraps past midnight.
        var giorno = new FasciaOraria { Name = "giorno", Inizio = TimeSpan.FromHours(6), Fine = TimeSpan.FromHours(22) };
        var notte = new FasciaOraria { Name = "notte", Inizio = TimeSpan.FromHours(22), Fine = TimeSpan.FromHours(6) };
        // Inside the day band, 10–12 gives 2 h and 21–22 gives 1 h, 3 h in all.
        s.SetDurataComplessiva(giorno);
        Assert.Equal(TimeSpan.FromHours(3), s.DurataComplessiva);
        // Night keeps only 22–23.
        Assert.Equal(new[] { (d.AddHours(22), d.AddHours(23)) }, s.GetIntervalliFasce([notte]).Select(i => (i.Start, i.End)));
        // With both bands and joining on, 21–22 and 22–23 meet at 22 and merge back to 21–23.
        Assert.Equal(new[] { (d.AddHours(10), d.AddHours(12)), (d.AddHours(21), d.AddHours(23)) }, s.GetIntervalliFasce([giorno, notte], true).Select(i => (i.Start, i.End)));
    }

    [Fact]
    public void DayBand_KeepsTheMorningOfAnOvernightInterval_AndTheIntervalsAfterIt()
    {
        var d = new DateTime(2024, 1, 1);
        // The intervals run from 23:00 to 08:00 the next day and from 10:00 to 11:00 the next day.
        var s = new Sorgente { Intervalli = [new IntervalloDateTime(d.AddHours(23), d.AddHours(32)), new IntervalloDateTime(d.AddHours(34), d.AddHours(35))] };
        var giorno = new FasciaOraria { Name = "giorno", Inizio = TimeSpan.FromHours(6), Fine = TimeSpan.FromHours(22) };
        // The day band keeps 06:00–08:00 of the overnight interval, then all of the later
        // interval.
        Assert.Equal(new[] { (d.AddHours(30), d.AddHours(32)), (d.AddHours(34), d.AddHours(35)) }, s.GetIntervalliFasce([giorno]).Select(i => (i.Start, i.End)));
    }
}

public class OctaveMeasureDocTests
{
    [Fact]
    public void ThirdOctaveIndexes_AndLabels_FollowTheBandTable()
    {
        // 31.5 and 63 sit at positions 3 and 6 of the third-octave table; 64 is not in it and
        // gives -1.
        Assert.Equal(new[] { 3, 6, -1 }, OctaveMeasureDoc.IndexOfThirOctaveBands([31.5, 63, 64]));
        Assert.All(OctaveMeasureDoc.IndexOfThirOctaveBands(OctaveMeasureDoc.GetOctaveBands()), i => Assert.True(i >= 0));
        // The third-octave bands map to 0 … 31 in order, so the table holds those 32 bands in the
        // same order.
        Assert.Equal(Enumerable.Range(0, 32), OctaveMeasureDoc.IndexOfThirOctaveBands(OctaveMeasureDoc.GetThirdBands()));
        Assert.Equal("LATOeq,T", OctaveMeasureDoc.SetLabel("A", true, "LIN", "AVG"));
        Assert.Equal("LZOFp,Mx", OctaveMeasureDoc.SetLabel("Z", false, "FAST", "MAX"));
        // 2000 is shown as 2k, and the 125 ms period follows after two spaces.
        Assert.Equal("2k  125ms", new OctaveMeasureDoc { period = 125 }.GetLabel("2000"));
    }
}

public class LeqPerPeriodoTests
{
    [Fact]
    public void GetLeqPerPeriodo_HourlyLeqInsideTheDayBand_AndEnergySumPerBand()
    {
        // One row a minute from 20:00 to 23:59: 60 dB in the first hour, 70 dB after; the day band ends at 22:00.
        var t0 = new DateTime(2024, 1, 1, 20, 0, 0);
        var th = new TimeHistory(240) { Period = 60000 };
        // Column 0 is 60 dB for the first 60 rows and 70 dB after; column 1 is 50 dB throughout.
        for (int i = 0; i < 240; i++) { th.Timestamps[i] = t0.AddMinutes(i); th.Values[i] = new[] { i < 60 ? 60.0 : 70.0, 50.0 }; }
        var giorno = new FasciaOraria { Name = "giorno", Inizio = TimeSpan.FromHours(6), Fine = TimeSpan.FromHours(22) };
        // Only 20:00–22:00 falls in the day band, giving one result with two hourly rows.
        var perPeriodo = Assert.Single(NsAnalysisBase.GetLeqPerPeriodo(th, 3600, 3600000, new IntervalloDateTime(t0, t0.AddHours(4)), giorno, new List<IntervalloDateTime>()));
        // The first hour's row is stamped 21:00 with 60 dB. The second, cut by the band end, is
        // stamped 21:59, the last row inside the band, with 70 dB.
        Assert.Equal(new[] { (t0.AddHours(1), 60.0), (t0.AddMinutes(119), 70.0) }, perPeriodo.TimeHistory.Timestamps.Zip(perPeriodo.TimeHistory.Values, (t, v) => (t, Math.Round(v[0], 2))));
        Assert.Equal(70, perPeriodo.MaxRumore, 2);
        // The interval is left out of the sum. Excluding 21:00–24:00 keeps the first 60 rows,
        // which gives 60 × 10^6 for the 60 dB column and 60 × 10^5 for the 50 dB column, one
        // result per entry of [500, 1000].
        var somma = NsAnalysisBase.SommaLogaritmica(th, new List<double>(), [500, 1000], [new IntervalloDateTime(t0.AddHours(1), t0.AddHours(4))]);
        Assert.Equal(new[] { 60 * 1e6, 60 * 1e5 }, somma.Select(s => Math.Round(s)));
        th.Values[0] = new[] { -20.0, -20.0 };
        // Excluding everything from 20:01 on leaves only row 0, and -20 dB gives 10^-2 = 0.01.
        Assert.Equal(0.01, NsAnalysisBase.SommaLogaritmica(th, new List<double>(), [500], [new IntervalloDateTime(t0.AddMinutes(1), t0.AddHours(4))])[0], 6);
    }
}
