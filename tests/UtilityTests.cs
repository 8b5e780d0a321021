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
        Assert.Equal("{0}0000", PatternGenerator.NextPattern(7));
        Assert.Throws<Exception>(() => PatternGenerator.NextPattern(-1));
    }

    [Fact]
    public void Set2ByteValueWritesHighByteFirst()
    {
        var buffer = new byte[6];
        Utility.Set2ByteValue(65.3, buffer, 1, 1);
        Assert.Equal(new byte[] { 0, 0, 0, 0x02, 0x8D, 0 }, buffer);
        Assert.Throws<OverflowException>(() => Utility.Set2ByteValue(4000, buffer, 0));
    }
}
