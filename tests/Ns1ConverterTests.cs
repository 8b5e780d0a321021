using System.Text;
using Galdetix.Ns1.Dodl2Dl5;
using MiriLia.NsModules;
using MiriLia.NsModules.Ns1;
using MiriLia.RavenDb.Entities;
using Xunit;

public class Ns1ConverterTests
{
    static Dl5 HandMade() => new Dl5
    {
        createdAt = new DateTime(2026, 12, 24, 10, 20, 30),
        StrumentiMisurazione = { new StrumentoMisurazione { Strumento = StrumentazioneEnum.FONOMETRO, Model = "HD2110", SerialNumber = "12345" } },
    };

    [Fact]
    public void Save_WritesHeaderWithModelAndSerial()
    {
        var path = Path.GetTempFileName();
        new Ns1Dl5(HandMade(), new List<string>(), "history").Save(path);
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);

        Assert.Equal(64, bytes.Length); // no single measures: header only, no section
        Assert.Equal(0xBA, bytes[0]);
        Assert.Equal("HD2110       12345", Encoding.ASCII.GetString(bytes, 1, 18));
        Assert.All(bytes.Skip(19), b => Assert.Equal(0xFF, b));
    }

    [Fact]
    public void Single_Save_WritesPreambleTimeAndDate()
    {
        var path = Path.GetTempFileName();
        using (var fs = new FileStream(path, FileMode.Create))
            new Galdetix.Ns1.Dodl2Dl5.Single(HandMade()).Save(fs);
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);

        Assert.Equal(new byte[] { 0x02, 0x00, 0x01, 0x90, 30, 20, 10, 24, 12, 26 }, bytes.Take(10).ToArray());
    }

    [Fact]
    public void NoSoundLevelMeter_GivesInstrumentInfoNotFound()
    {
        var dl5 = HandMade();
        dl5.StrumentiMisurazione.Clear();
        var e = Assert.Throws<Error>(() => new Ns1Dl5(dl5, new List<string>(), "history"));
        Assert.Equal(Errors.InstrumentInfoNotFound, e.Code);
    }
}
