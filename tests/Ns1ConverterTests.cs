/*
 * Checks the binary output of the Ns1 writer: the header Ns1Dl5 builds from a hand-made session,
 * the section preamble written by Single, and whole files that Converter.ConvertAll produces from
 * folders holding a text history.DODL. The byte checks find record tags with IndexOf and compare
 * the bytes after them with values worked out from the rows. ConvertAll still returns 0 when a
 * later folder fails, and ToDl5 logs a missing source and returns null, while Ns1Dl5 throws an
 * Error when no sound level meter is listed.
 */
using System.Text;
using Galdetix.Ns1.Dodl2Dl5;
using MiriLia.NsModules;
using MiriLia.NsModules.Ns1;
using MiriLia.RavenDb.Entities;
using Xunit;

public class Ns1ConverterTests
{
    /// <summary>
    /// The collection initializer adds the meter to the StrumentiMisurazione list that the Dl5
    /// already holds; the session has no single measures.
    /// </summary>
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
        // Model and serial fill 18 characters, with spaces between them; every byte after them, up
        // to 64, is 0xFF.
        Assert.Equal("HD2110       12345", Encoding.ASCII.GetString(bytes, 1, 18));
        Assert.All(bytes.Skip(19), b => Assert.Equal(0xFF, b));
    }

    [Fact]
    public void Single_Save_WritesPreambleTimeAndDate()
    {
        var path = Path.GetTempFileName();
        // Single writes to the stream, and the using block closes it before the file is read.
        using (var fs = new FileStream(path, FileMode.Create))
            new Galdetix.Ns1.Dodl2Dl5.Single(HandMade()).Save(fs);
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);

        // The last six bytes are 30, 20, 10, 24, 12 and 26: the seconds, minutes, hours, day,
        // month and two-digit year of createdAt.
        Assert.Equal(new byte[] { 0x02, 0x00, 0x01, 0x90, 30, 20, 10, 24, 12, 26 }, bytes.Take(10).ToArray());
    }

    [Fact]
    public void NoSoundLevelMeter_GivesInstrumentInfoNotFound()
    {
        var dl5 = HandMade();
        dl5.StrumentiMisurazione.Clear();
        // The constructor throws when the session lists no sound level meter.
        var e = Assert.Throws<Error>(() => new Ns1Dl5(dl5, new List<string>(), "history"));
        Assert.Equal(Errors.InstrumentInfoNotFound, e.Code);
    }
}

public class Ns1ConvertAllTests
{
    // Ten 100 ms rows: LAeq 50 then 60 dB, LAFp rising 50..54 then 60..64 dB (the parser stand-in's text form).
    static string Folder(string root, string name)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        // Timestamps step by 100 ms; for i = 5 … 9 LAFp is 55 + i, that is 60 … 64.
        var rows = Enumerable.Range(0, 10).Select(i => $"2026-12-01T10:00:00.{i}00Z;{(i < 5 ? 50 : 60)}.0;{(i < 5 ? 50 : 55) + i}.0");
        File.WriteAllLines(Path.Combine(folder, "history.DODL"), new[] { "reference: HD2110 12345", "", "timestamp;LAeq;LAFp" }.Concat(rows));
        return folder;
    }

    static byte[] Convert(params string[] names)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var dest = Path.Combine(root, "out.dl5");
        // Each name becomes a folder under one temporary root, and ConvertAll must return 0 after
        // writing every section into dest.
        Assert.Equal(0, new Converter(names.Select(n => Folder(root, n)).ToList(), new List<string>(), dest, "").ConvertAll());
        return File.ReadAllBytes(dest);
    }

    /// <summary>
    /// Tries each start offset from 'from' on and returns the first where part matches, or -1 when
    /// none does.
    /// </summary>
    static int IndexOf(byte[] bytes, byte[] part, int from = 0) =>
        Enumerable.Range(from, bytes.Length - part.Length + 1 - from).FirstOrDefault(i => bytes.Skip(i).Take(part.Length).SequenceEqual(part), -1);

    [Fact]
    public void ConvertAll_OneFolder_WritesHeaderAndAMultiSectionOfFiveSampleRecords()
    {
        var bytes = Convert("day1");

        Assert.Equal("HD2110       12345", Encoding.ASCII.GetString(bytes, 1, 18));
        // slm + profile format (0x03), session 1: two measurement records, LAeq mean x10 then 5 profile samples
        int first = IndexOf(bytes, new byte[] { 0x02, 0x00, 0x01, 0x12, 0x03 });
        // The LAeq of 50 dB × 10 = 500 = 0x01F4.
        Assert.Equal(new byte[] { 0x01, 0xF4 }, bytes.Skip(first + 5).Take(2));
        // The count 5, then 500, 510, 520, 530 and 540, which is LAFp 50 … 54 dB × 10.
        Assert.Equal(new byte[] { 5, 0x01, 0xF4, 0x01, 0xFE, 0x02, 0x08, 0x02, 0x12, 0x02, 0x1C, 0x40, 0xFF, 0x03 }, bytes.Skip(first + 15).Take(14));
        // The next record is searched after the first one; its mean is 60 × 10 = 600 = 0x0258.
        int second = IndexOf(bytes, new byte[] { 0x02, 0x00, 0x01, 0x12, 0x03 }, first + 1);
        Assert.Equal(new byte[] { 0x02, 0x58 }, bytes.Skip(second + 5).Take(2));
        // the end record carries the folder name padded to 60 characters
        int fine = IndexOf(bytes, new byte[] { 0x02, 0x00, 0x01, 0x42, 0x03 });
        Assert.Equal("day1".PadRight(60), Encoding.ASCII.GetString(bytes, fine + 5, 60));
        // The 5 tag bytes and the 60 name characters end the record two bytes before the end of
        // the file.
        Assert.Equal(bytes.Length - 2, fine + 65);
    }

    [Fact]
    public void ConvertAll_OneSecond_WritesItsReportRightAfterTheRecordEndingThatSecond()
    {
        var bytes = Convert("day1");

        // a measurement record every 0.5 s (29 bytes each), a report (0x13, format 0x01: no profile) every second
        int second = IndexOf(bytes, new byte[] { 0x02, 0x00, 0x01, 0x12, 0x03 }, IndexOf(bytes, new byte[] { 0x02, 0x00, 0x01, 0x12, 0x03 }) + 1);
        // Rows 0–4 fill the first record and rows 5–9 fill the second, which ends the first
        // second, so the report begins 29 bytes after the second record.
        Assert.Equal(second + 29, IndexOf(bytes, new byte[] { 0x02, 0x00, 0x01, 0x13, 0x01 }));
    }

    [Theory]
    [InlineData("LAFp", 1000, 0x03)] // a 1000 ms profile: a record for each row
    [InlineData("LCFp", 100, 0x01)]  // no A-weighted profile: records without one
    public void ConvertAll_ProfileOf1000ms_OrNoAProfile_StillWritesTheMeasurementRecords(string profilo, int ms, int formato)
    {
        var day = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "day")).FullName;
        // Ten rows spaced ms milliseconds apart, under a profile column named profilo.
        var rows = Enumerable.Range(0, 10).Select(i => $"{new DateTime(2026, 12, 1, 10, 0, 0).AddMilliseconds(i * ms):yyyy-MM-ddTHH:mm:ss.fff}Z;50.0;50.0");
        File.WriteAllLines(Path.Combine(day, "history.DODL"), new[] { "reference: HD2110 12345", "", "timestamp;LAeq;" + profilo }.Concat(rows));
        var dest = Path.Combine(day, "out.dl5");
        Assert.Equal(0, new Converter(new List<string> { day }, new List<string>(), dest, "").ConvertAll());

        // A record carrying the expected format byte appears after the header.
        Assert.True(IndexOf(File.ReadAllBytes(dest), new byte[] { 0x02, 0x00, 0x01, 0x12, (byte)formato }) > 0);
    }

    [Fact]
    public void ConvertAll_TwoFolders_AppendTwoSectionsToOneFile()
    {
        var one = Convert("day1");
        var two = Convert("day1", "day2");

        // The 64-byte header appears once, and each folder adds a section as long as the
        // single-folder one, since day1 and day2 both pad to 60 characters.
        Assert.Equal(64 + 2 * (one.Length - 64), two.Length);
        Assert.Contains("day2".PadRight(60), Encoding.ASCII.GetString(two));
    }

    [Fact]
    public void ConvertAll_SameNameFailingInALaterFolder_KeepsTheEarlierSection()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var day2 = Directory.CreateDirectory(Path.Combine(root, "day2")).FullName;
        File.WriteAllLines(Path.Combine(day2, "history.DODL"), new[] { "reference: HD2110 12345", "", "timestamp;LAeq;LAFp" }); // no rows: the parser fails
        var dest = Path.Combine(root, "out.dl5");
        // ConvertAll still returns 0, and the output equals the result of converting day1 alone.
        Assert.Equal(0, new Converter(new List<string> { Folder(root, "day1"), day2 }, new List<string>(), dest, "").ConvertAll());

        Assert.Equal(Convert("day1"), File.ReadAllBytes(dest));
    }

    [Fact]
    public void ToDl5_MissingSourceFile_IsReportedAsSourceFileNotFoundAndGivesNoDl5()
    {
        var memory = new log4net.Appender.MemoryAppender();
        // A memory appender on the log repository of Converter's assembly captures what ToDl5
        // logs.
        log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Converter).Assembly), memory);

        Assert.Null(new Converter(new List<string>(), new List<string>(), "", "").ToDl5("/nonexistent/history.DODL", "day1", null));
        // The logged message equals the message of an Error for SourceFileNotFound with the same
        // path.
        Assert.Contains(memory.GetEvents(), e => e.RenderedMessage == new Error(Errors.SourceFileNotFound, "/nonexistent/history.DODL").Message);
    }
}
