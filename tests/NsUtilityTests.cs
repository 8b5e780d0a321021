/*
 * Exercises the utility helpers: alphanumeric sorting, the intensity generator, colour classes,
 * percentile and decibel arithmetic, Unix time conversion, the day/night check, dB-to-pascal and
 * RMS processing of time histories, array helpers and image joining. Each test builds its own
 * input and checks exact results, so no state is shared between tests.
 */
using System.Drawing;
using MiriLia.NsUtility;
using Xunit;

namespace MiriLia.Tests;

public class NsUtilityTests
{
    /// <summary>
    /// Carries only a Name, which gives the comparer something to order.
    /// </summary>
    private sealed class Named : IAlphaNumericComparer
    {
        public string Name { get; init; }
    }

    [Fact]
    public void AlphaNumericComparerOrdersNumberRunsByValue()
    {
        var items = new[] { "item10", "item9", "item9b", "a" }.Select(n => new Named { Name = n }).ToList();
        // Digit runs compare by value, so 9 sorts before 10; an ordinal string sort would put
        // "item10" before "item9".
        items.Sort(new AlphaNumericComparer());
        // "item9" comes before "item9b" because the equal prefix is shorter, and "a" leads as a
        // plain letter run.
        Assert.Equal(new[] { "a", "item9", "item9b", "item10" }, items.Select(i => i.Name));
    }

    [Fact]
    public void IntensityGeneratorWalksTheIntensityTreeEverySevenIndices()
    {
        var generator = new IntensityGenerator();
        // Indices 0 and 3 both give FF, so the value changes only every seven indices. The steps
        // 0x80, 0x40, 0xC0 and 0x20 are 128, 64, 192 and 32: halves, then quarters, then eighths.
        var values = new[] { 0, 3, 7, 14, 21, 28 }.Select(generator.NextIntensity);
        Assert.Equal(new[] { "FF", "FF", "80", "40", "C0", "20" }, values);
    }

    [Fact]
    public void GetIntiensitiesClampsTheLastClass()
    {
        // With 3 requested classes over 0..10 the method returns 4. The red channel steps by 255 /
        // 3 = 85 from 0 to 255.
        var classes = ColorManager.GetIntiensities(new Intervallo<double> { Start = 0, End = 10 }, 3, b => Color.FromArgb(b, 0, 0));
        Assert.Equal(4, classes.Count);
        // The fourth class starts at 9 and is cut at the interval's End, which leaves it 1 wide.
        Assert.Equal(9, classes[3].Range.Start);
        Assert.Equal(10, classes[3].Range.End);
        Assert.Equal(1, classes[3].Larghezza);
        Assert.Equal(new[] { 0, 85, 170, 255 }, classes.Select(c => (int)c.Color.R));
    }

    [Fact]
    public void PercentileInterpolatesRanksAndDecibelsAddAsEnergy()
    {
        // The input is unsorted. Sorted it is 1..5, the rank is 0.9 × (5 − 1) = 3.6, so the result
        // is 4 + 0.6 × (5 − 4) = 4.6. A fraction of 0 gives the minimum.
        Assert.Equal(4.6, FunzioniMatematiche.Percentile(new double[] { 5, 1, 4, 2, 3 }, 0.9), 6);
        Assert.Equal(1, FunzioniMatematiche.Percentile(new double[] { 3, 1 }, 0));
        // Two equal levels add as energy: 10·log10(2·10^9) = 90 + 3.01. At −20 dB the same rule
        // gives −16.99.
        Assert.Equal(93.0, FunzioniMatematiche.SommaLogaritmica(90, 90), 1);
        Assert.Equal(-17.0, FunzioniMatematiche.SommaLogaritmica(-20, -20), 1);
        // Energy mean: 10·log10((10^9 + 10^10) / 2) = 97.40. An empty array gives 0.
        Assert.Equal(97.4, FunzioniMatematiche.MediadB(new double[] { 90, 100 }), 1);
        Assert.Equal(0, FunzioniMatematiche.MediadB(new double[0]));
    }

    [Fact]
    public void UnixTimeStampsConvertBothWays()
    {
        // The stamp is in milliseconds, and the result has UTC kind so that the reverse conversion
        // gives back the same number.
        var utc = DateTimeExtension.UnixTimeStampToDateTime(1_700_000_000_000);
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), utc);
        Assert.Equal(1_700_000_000_000, DateTimeExtension.DateTimeToUnixTimeStamp(utc));
        // With a time zone id the result is local time, one hour ahead of UTC in winter.
        Assert.Equal(new DateTime(2023, 11, 14, 23, 13, 20), DateTimeExtension.UnixTimeStampToDateTime(1_700_000_000_000, "Europe/Rome"));
    }

    [Fact]
    public void IsDiurnoUsesOnlyTheTimesOfDay()
    {
        // Only the times of day 06:00 and 22:00 matter. The dates of the interval and of the
        // tested instant are ignored.
        var giorno = new IntervalloDateTime(new DateTime(2000, 1, 1, 6, 0, 0), new DateTime(2000, 1, 1, 22, 0, 0));
        // The end time itself still counts as day, while one minute before the start does not.
        Assert.True(DateTimeExtension.IsDiurno(new DateTime(2024, 5, 3, 22, 0, 0), giorno));
        Assert.False(DateTimeExtension.IsDiurno(new DateTime(2024, 5, 3, 5, 59, 0), giorno));
    }

    [Fact]
    public void TimeHistoryConvertsBetweenDecibelAndPascal()
    {
        var t0 = new DateTime(2024, 1, 1);
        var serie = new TimeHistory { Name = "LAeq", Period = 100, Timestamps = new[] { t0, t0.AddMilliseconds(100) }, Values = new[] { new[] { 94.0, 74.0 }, new[] { 60.0, 40.0 } } };
        var pascal = FunzioniMatematiche.dBToPascal(serie);
        // 94 dB over 20 µPa gives 2e-5 · 10^(94/20) ≈ 1.00237. The exact assertion means the
        // method returns the value rounded to 1.0024.
        Assert.Equal(1.0024, pascal.Values[0][0]);
        // The converted series shares the Timestamps array by reference instead of copying it.
        Assert.Same(serie.Timestamps, pascal.Timestamps);
        var back = FunzioniMatematiche.PascalToDb(pascal);
        Assert.Equal(94.0, back.Values[0][0]);
        // For null input the Values may be null, so ?? turns that case into an empty array.
        Assert.Empty(FunzioniMatematiche.dBToPascal((TimeHistory)null).Values ?? Array.Empty<double[]>());
    }

    [Fact]
    public void AvgSquaredGivesTheRmsOfEachWindow()
    {
        var t0 = new DateTime(2024, 1, 1);
        // The count constructor allocates 7 timestamp and value slots, which the loop fills.
        var serie = new TimeHistory(7) { Period = 100 };
        for (int i = 0; i < 7; i++)
        {
            serie.Timestamps[i] = t0.AddMilliseconds(100 * i);
            serie.Values[i] = new[] { (double)i };
        }
        var rms = FunzioniMatematiche.AvgSquared(serie);
        // Seven samples give two 3-sample windows, rows 0–2 and 3–5. Row 6 forms no window, and
        // the period becomes 3 × 100 ms.
        Assert.Equal(2, rms.Count);
        Assert.Equal(300, rms.Period);
        // Each window is stamped with the timestamp of the row after its last sample.
        Assert.Equal(serie.Timestamps[3], rms.Timestamps[0]);
        // RMS of 0, 1, 2: √((0 + 1 + 4) / 3).
        Assert.Equal(Math.Sqrt(5.0 / 3), rms.Values[0][0], 9);

        // 10 s at 100 ms: 34 windows of 3 samples, the last one holding sample 99.
        var dieci = new TimeHistory(101) { Period = 100 };
        for (int i = 0; i < 101; i++)
        {
            dieci.Timestamps[i] = t0.AddMilliseconds(100 * i);
            dieci.Values[i] = new[] { (double)i };
        }
        rms = FunzioniMatematiche.AvgSquared(dieci);
        Assert.Equal(34, rms.Count);
        Assert.Equal(dieci.Timestamps[6], rms.Timestamps[1]);
        // The last window holds only sample 99, so its RMS is 99, and it is stamped with row 100.
        Assert.Equal((dieci.Timestamps[100], 99.0), (rms.Timestamps[33], rms.Values[33][0]));
    }

    [Fact]
    public void ArrayForEachVisitsEveryIndexAndQuickSortSorts()
    {
        var grid = new int[2, 3];
        var visited = new List<string>();
        // Row-major order: the last index varies fastest, and each call receives the full index
        // array.
        grid.ForEach((a, idx) => visited.Add(string.Join(",", idx)));
        Assert.Equal(new[] { "0,0", "0,1", "0,2", "1,0", "1,1", "1,2" }, visited);
        var values = new[] { 5, 1, 4, 1, 3 };
        // Both bounds are inclusive, so the upper bound is Length − 1. The duplicate 1s stay next
        // to each other.
        ArrayExtensions.QuickSort(values, 0, values.Length - 1);
        Assert.Equal(new[] { 1, 1, 3, 4, 5 }, values);
    }

    [Fact]
    public void AppendPutsTheSecondImageBelowTheFirst()
    {
        using var a = new Bitmap(4, 2);
        using var b = new Bitmap(3, 5);
        b.SetPixel(0, 0, Color.Red);
        // The images are stacked vertically. The total height is 2 + 5 = 7, and b's top-left pixel
        // moves down by a's height to (0, 2).
        using var joined = Images.Append(a, b);
        Assert.Equal(Color.Red.ToArgb(), joined.GetPixel(0, 2).ToArgb());
        Assert.Equal(7, joined.Height);
    }
}
