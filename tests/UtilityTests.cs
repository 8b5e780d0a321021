/*
 * Tests pattern cycling, two-byte encoding, B-weighting, year spans in days, period names and UTC
 * conversion. Each test checks fixed inputs against exact outputs.
 */
using Galdetix.Ns1.Dodl2Dl5;
using MiriLia.NsUtility;
using Xunit;

namespace MiriLia.Tests;

public class UtilityTests
{
    [Fact]
    public void NextPatternCyclesThroughSevenPatterns()
    {
        Assert.Equal("{0}0000", PatternGenerator.NextPattern(0));
        Assert.Equal("{0}{0}{0}", PatternGenerator.NextPattern(6));
        // Index 7 gives the same pattern as index 0, so the cycle length is seven.
        Assert.Equal("{0}0000", PatternGenerator.NextPattern(7));
        // Assert.Throws needs the exact type, so a negative index throws the base Exception.
        Assert.Throws<Exception>(() => PatternGenerator.NextPattern(-1));
    }

    [Fact]
    public void Set2ByteValueWritesHighByteFirst()
    {
        var buffer = new byte[6];
        Utility.Set2ByteValue(65.3, buffer, 1, 1);
        // Bytes 0x02 0x8D read high byte first are 653, that is 65.3 × 10.
        Assert.Equal(new byte[] { 0, 0, 0, 0x02, 0x8D, 0 }, buffer);
        Assert.Throws<OverflowException>(() => Utility.Set2ByteValue(4000, buffer, 0));
    }

    [Fact]
    public void PondBIsTheBCurveZeroAt1kHz()
    {
        // The B curve is 0 at 1 kHz, and the results are rounded to one decimal.
        Assert.Equal(new[] { -17.1, -4.2, 0.0, -0.7 }, new[] { 31.5, 125, 1000, 4000 }.Select(f => Math.Round(FunzioniMatematiche.Pond(f, 'B', false), 1)));
        // As a linear factor: 10^(-17.1/20) and 10^(0/20).
        Assert.Equal(new[] { 0.14, 1.0 }, new[] { 31.5, 1000 }.Select(f => Math.Round(FunzioniMatematiche.Pond(f, 'B', true), 2)));
    }

    [Fact]
    public void YearsToDaysCountsEveryLeapDayInTheSpan()
    {
        // 731 = 2 × 365 + 1 leap day crossed. 2192 = 6 × 365 + 2. Zero years give 0.
        Assert.Equal(731, new DateTime(2023, 6, 1).YearsToDays(2));
        Assert.Equal(2192, new DateTime(2019, 6, 1).YearsToDays(6));
        Assert.Equal(0, new DateTime(2024, 6, 1).YearsToDays(0));
    }

    [Fact]
    public void GetPeriodoName_ShowsHoursWithTheirMinutes_AndAWholeDay()
    {
        // 5 400 000 ms is 1 h 30 min, and 86 400 000 ms is exactly one day. With false, 90 000 ms
        // uses the minutes-and-seconds form.
        Assert.Equal("01[h]30[m]", DateTimeExtension.GetPeriodoName(5400000));
        Assert.Equal("1[d]", DateTimeExtension.GetPeriodoName(86400000));
        Assert.Equal("01m30s", DateTimeExtension.GetPeriodoName(90000, false));
    }

    [Fact]
    public void ToUtcSubtractsTheZoneOffset()
    {
        // The offset is two hours in summer and one hour in winter for this zone.
        Assert.Equal(new DateTime(2024, 7, 1, 10, 0, 0), new DateTime(2024, 7, 1, 12, 0, 0).ToUtc("Europe/Rome"));
        Assert.Equal(new DateTime(2024, 1, 1, 11, 0, 0), new DateTime(2024, 1, 1, 12, 0, 0).ToUtc("Europe/Rome"));
    }
}
