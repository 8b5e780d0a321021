/*
 * Tests spectrum statistics, the minimum sonogram and its band filter, weighted global levels read
 * from curve files, and running and per-period Leq. The Serie helper builds one row per second
 * from T0, and the masks and windows in each test are given as times on that grid.
 */
using MiriLia.NsModules;
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using Xunit;
using UnitàDiMisura = MiriLia.NsModules.UnitàDiMisura;

namespace MiriLia.Tests;

public class SpectraTests
{
    private static readonly DateTime T0 = new(2024, 5, 1, 21, 58, 0);

    // One row a second from T0.
    private static TimeHistory Serie(params double[][] righe)
    {
        // A 1000 ms period matches the one-second spacing set below.
        var th = new TimeHistory(righe.Length) { Period = 1000 };
        for (int i = 0; i < righe.Length; i++) { th.Timestamps[i] = T0.AddSeconds(i); th.Values[i] = righe[i]; }
        return th;
    }

    [Fact]
    public void GetSpettri_MinMaxAndMeansPerBand_SkippingMaskedRows_AndMinimumOfAWindow()
    {
        // The mask covering T0 + 2 s removes row 2, so the statistics use rows 0 and 1 only. Each
        // tuple is (timestamp, value, row index).
        var th = Serie([60, 50], [70, 40], [60, 45]);
        var spettri = SpettriMedi.GetSpettri(th, [new IntervalloDateTime(T0, T0.AddSeconds(2))], [125, 250], UnitàDiMisura.UDM_dB, [new IntervalloDateTime(T0.AddSeconds(2), T0.AddSeconds(2))]);

        // Band 125 has its minimum 60 at row 0, and band 250 has 40 at row 1.
        Assert.Equal(new[] { (T0, 60.0, 0), (T0.AddSeconds(1), 40.0, 1) }, spettri[SpettriMediEnum.Minimo]);
        Assert.Equal(new[] { (T0.AddSeconds(1), 70.0, 1), (T0, 50.0, 0) }, spettri[SpettriMediEnum.Massimo]);
        // The plain mean averages the dB values: (60 + 70) / 2 and (50 + 40) / 2.
        Assert.Equal(new[] { 65.0, 45.0 }, spettri[SpettriMediEnum.Media].Select(s => s.Item2));
        // 10·log10((10^6 + 10^7) / 2) and 10·log10((10^5 + 10^4) / 2)
        Assert.Equal(new[] { 67.40, 47.40 }, spettri[SpettriMediEnum.MediaInterna].Select(s => Math.Round(s.Item2, 2)));

        // Two rows back from row 2 (rows 1 and 2), masks not applied: positions are within the window.
        var minimo = SpettriMedi.GetSpettroMinimo(th, 2, 2, [125, 250], UnitàDiMisura.UDM_dB, false, null);
        // Band 125 takes 60 from row 2 (window position 1), and band 250 takes 40 from row 1
        // (position 0).
        Assert.Equal(new[] { (T0.AddSeconds(2), 60.0, 1), (T0.AddSeconds(1), 40.0, 0) }, minimo[SpettriMediEnum.Minimo]);
    }

    [Fact]
    public void CalcolaSonogrammaDeiMinimi_MinimumOverTheNext3s_ThenFiltraSonogrammaKeepsTheBandStandingOut()
    {
        // Middle band x, the outer ones x - 20; the 3 s minimum from each row of x:
        // 70 60 65 68 50 66 67 -> 60 60 50 50 50 66 67 (the last windows end with the series).
        double[] x = [70, 60, 65, 68, 50, 66, 67];
        // The outer bands are always the middle band minus 20, so every band's minima follow the
        // same rows.
        var th = Serie(x.Select(v => new[] { v - 20, v, v - 20 }).ToArray());
        // At a 1000 ms period, a 3 s duration covers three rows.
        var minimi = SpettriMedi.CalcolaSonogrammaDeiMinimi(new SpettroDeiMinimiParam
        {
            Serie = th, Intervalli = [new IntervalloDateTime(T0, T0.AddSeconds(7))], Omc = new OctaveMeasureDoc { period = 1000, bands = [125, 250, 500] },
            Durata = TimeSpan.FromSeconds(3), UseAllTimeStamps = true, UnitàDiMisura = UnitàDiMisura.UDM_dB,
        }, null);
        double[] attesi = [60, 60, 50, 50, 50, 66, 67];
        // The outer bands keep their 20 dB offset from the middle minima.
        Assert.Equal(attesi.Select(v => new[] { v - 20, v, v - 20 }), minimi.Values);

        // Only the middle band stands 20 dB above both neighbours; the outer ones go to 0.
        var filtrato = SpettriMedi.FiltraSonogramma(new FiltriSonogrammaParam { Serie = minimi, ValoreSpicco = 20, Bands = [125, 250, 500] });
        // A band that does not stand ValoreSpicco above both neighbours is set to 0.
        Assert.Equal(attesi.Select(v => new[] { 0, v, 0 }), filtrato.Values);
        // Filtering keeps the row timestamps unchanged.
        Assert.Equal(th.Timestamps, filtrato.Timestamps);
    }

    [Fact]
    public void CalcolaGlobali_WeightsTheSpectrumThroughTheCurveFile()
    {
        // The curve file's plain form: frequency, a tab, dB with a decimal comma.
        var file = Path.GetTempFileName();
        // Frequency and weighting in dB are separated by a tab, with a decimal comma.
        File.WriteAllText(file, "125\t-16,1\n1000\t0\n");
        // "A" is built from the file path and "C" from lines given directly. "Z" and "User" are
        // only asked for through the flags.
        var curve = new Dictionary<string, Ponderazione> { ["A"] = new("A", file), ["C"] = new("C", ["125\t0", "1000\t0"]) };
        // Deleting the file right away relies on the constructor having already read its contents.
        File.Delete(file);

        // A at 125 Hz: 66.1 − 16.1 = 50 dB, plus 50 dB at 1 kHz gives 53.0.
        var globali = SpettriMedi.CalcolaGlobali([66.1, 50], [125, 1000], curve, new() { ["A"] = true, ["C"] = true, ["Z"] = true, ["User"] = true },
            [1, 1], "A", UnitàDiMisura.UDM_dB, ScalaGrafica.Log, false);

        // A: 50 + 50 dB -> 53.0; C = Z: 10·log10(10^6.61 + 10^5) -> 66.2; User: A over band position 1 only -> 50.0.
        Assert.Equal(new[] { 53.0, 66.2, 66.2, 50.0 }, globali.ToArray().Select(v => Math.Round(v, 1)));
    }

    [Fact]
    public void CalcolaGlobali_InPascal_WeightsEachBandByTheCurveAsALinearRatio()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "125\t-16,1\n1000\t0\n");
        // In this test C is −6 dB at 125 Hz, so it weights that band differently from the first
        // test.
        var curve = new Dictionary<string, Ponderazione> { ["A"] = new("A", file), ["C"] = new("C", ["125\t-6", "1000\t0"]) };
        File.Delete(file);

        // "User" is off, so only three globals come back. In pascals the dB weights become
        // factors: 10^(−16.1/20) ≈ 0.156 and 10^(−6/20) ≈ 0.501.
        var globali = SpettriMedi.CalcolaGlobali([0.02, 0.02], [125, 1000], curve, new() { ["A"] = true, ["C"] = true, ["Z"] = true, ["User"] = false },
            [], "Z", UnitàDiMisura.UDM_Pa, ScalaGrafica.Log, false);

        // A: 0.02·(0.156 + 1); C: 0.02·(0.501 + 1); Z: 0.02 + 0.02.
        Assert.Equal(new[] { 0.02313, 0.03002, 0.04 }, globali.ToArray().Select(v => Math.Round(v, 5)));
    }

    [Fact]
    public void CalcolaRunningLeq_OverAnInterval_HoldsOnlyItsPoints()
    {
        var th = Serie([60], [70], [60], [90]);
        // The interval starts at row 1, so the first running value is row 1's 70 alone.
        var leq = NsAnalysisBase.CalcolaRunningLeq(th, [], new IntervalloDateTime(T0.AddSeconds(1), T0.AddSeconds(3)));
        // 70; 10·log10((10^7 + 10^6) / 2); 10·log10((10^7 + 10^6 + 10^9) / 3)
        Assert.Equal(new[] { 70.0, 67.40, 85.28 }, leq.Values.Select(v => Math.Round(v[0], 2)));
        // The series ends at the interval's end row, which drops the 90 dB row outside it.
        Assert.Equal(T0.AddSeconds(3), leq.LastTimestamp());
    }

    [Fact]
    public void CalcolaRunningLeq_AcrossAGap_CountsOnlyTheRealPoints()
    {
        var th = Serie([60], [60], [60], [70], [70]);
        // Rows 3 and 4 jump from 2 s to 5 s, and HolesIndex marks index 3 as the row after the
        // gap.
        th.Timestamps[3] = T0.AddSeconds(5);
        th.Timestamps[4] = T0.AddSeconds(6);
        th.HolesIndex = [3];
        // Rows are added to fill the gap, which gives seven values from five samples. The filled
        // rows repeat the last Leq and are left out of the averages.
        var leq = NsAnalysisBase.CalcolaRunningLeq(th, []);
        // The gap rows at 3-4 s hold 60; then 10·log10((3·10^6 + 10^7) / 4) and 10·log10((3·10^6 + 2·10^7) / 5).
        Assert.Equal(new[] { 60.0, 60.0, 60.0, 60.0, 60.0, 65.12, 66.63 }, leq.Values.Select(v => Math.Round(v[0], 2)));
    }

    [Fact]
    public void GetLeqPerPeriodo_KeepsTheLastFullWindowWhenRowsAreLeftOver()
    {
        // 5 rows, 2 s windows every 2 s: [0,2) and [2,4) are full, row 4 is left over.
        var th = Serie([60], [60], [70], [70], [70]);
        // The single result holds one value per full window, and row 4 alone does not make a
        // window.
        var perPeriodo = Assert.Single(NsAnalysisBase.GetLeqPerPeriodo(th, 2, 2000, new IntervalloDateTime(T0, T0.AddSeconds(5)), null, []));
        Assert.Equal(new[] { 60.0, 70.0 }, perPeriodo.TimeHistory.Values.Select(v => Math.Round(v[0], 2)));
    }

    [Fact]
    public void GetLeqPerPeriodo_AFullyMaskedWindow_GivesZeroAndTheNextWindowsTheirOwnLeq()
    {
        var th = Serie([60], [60], [70], [70], [80], [80]);
        // The mask covers rows 2 and 3, the whole second window, which comes out as 0.
        var perPeriodo = Assert.Single(NsAnalysisBase.GetLeqPerPeriodo(th, 2, 2000, new IntervalloDateTime(T0, T0.AddSeconds(6)), null, [new IntervalloDateTime(T0.AddSeconds(2), T0.AddSeconds(3))]));
        Assert.Equal(new[] { 60.0, 0, 80.0 }, perPeriodo.TimeHistory.Values.Select(v => Math.Round(v[0], 2)));
        // The first window masked: the next ones still slide on.
        perPeriodo = Assert.Single(NsAnalysisBase.GetLeqPerPeriodo(th, 2, 2000, new IntervalloDateTime(T0, T0.AddSeconds(6)), null, [new IntervalloDateTime(T0, T0.AddSeconds(1))]));
        // When the first window is masked, later windows still get their own Leq of 70 and 80.
        Assert.Equal(new[] { 0, 70.0, 80.0 }, perPeriodo.TimeHistory.Values.Select(v => Math.Round(v[0], 2)));
    }
}
