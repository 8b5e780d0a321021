/*
 * Turns a Dl5 object into a fixed-order binary record. The constructor copies the creation time
 * and config values into the Inizio header, mostly as two-byte integers with the low byte first,
 * and sets the Inizio and Setup preambles. Save then writes Inizio, Setup, Misure and Fine in that
 * sequence, so the write order in Save is the file layout. Fields the constructor does not touch,
 * such as L4 and Misure, keep their defaults. Anything meant for Setup.Parte2 or Misure.Parte2
 * must be assigned before Save.
 */
using MiriLia.NsModules;
using MiriLia.NsUtility;

namespace Galdetix.Ns1.Dodl2Dl5;

/// <summary>
/// Inizio is typed InizioSingle, so every access here reaches the members hidden there, not the
/// InizioBase ones.
/// </summary>
public class Single : BaseLogged
{
    public InizioSingle Inizio { get; set; } = new InizioSingle();
    
    public SetupSingle Setup { get; set; } = new SetupSingle();
    
    public MisureSingle Misure { get; set; } = new MisureSingle();
    
    public FineSingle Fine { get; set; } = new FineSingle();

    /// <summary>
    /// A null dl5 throws NullReferenceException at the first dl5! access. A null config turns every
    /// config-derived field into zero bytes.
    /// </summary>
    public Single(Dl5? dl5)
    {
        // The final preamble is 02 00 01 90: four bytes in place of the five-byte default.
        Inizio.Preambolo = new byte[] { 0x02, 0x00, 0x00, 0x00 };
        Inizio.Preambolo[3] = 0x90;
        Inizio.Preambolo[2] = 0x01;
        
        Inizio.Time = [
            (byte)dl5!.createdAt.Second,
            (byte)dl5.createdAt.Minute,
            (byte)dl5.createdAt.Hour
        ];
        
        // Year % 100 keeps the last two digits of the year.
        Inizio.Date = [
            (byte)dl5.createdAt.Day,
            (byte)dl5.createdAt.Month,
            (byte)(dl5.createdAt.Year % 100)
        ];

        Inizio.InChannel = new byte[2];
        
        // Convert.ToInt16 throws OverflowException outside −32768..32767. Bytes are stored low
        // first: 300 (0x012C) becomes 2C 01, and −1 becomes FF FF.
        var sampleFreq = Convert.ToInt16(dl5.config?.samplingPeriod ?? 0);
        Inizio.SampleFreq =
        [
            (byte)(sampleFreq & 0xFF),
            (byte)((sampleFreq >> 8) & 0xFF)
        ];

        var inAmpl = Convert.ToInt16(dl5.config?.inputAmplification ?? 0);
        Inizio.InAmpl =
        [
            (byte)(inAmpl & 0xFF),
            (byte)((inAmpl >> 8) & 0xFF)
        ];

        Inizio.AcousticFieldOnOff = (byte) (dl5.config?.inputAmplification ?? 0);
        
        // Reads the same samplingPeriod as SampleFreq, so both fields carry identical bytes.
        var samplstp = Convert.ToInt16(dl5.config?.samplingPeriod ?? 0);
        Inizio.Samplstp =
        [
            (byte)(samplstp & 0xFF),
            (byte)((samplstp >> 8) & 0xFF)
        ];

        var profstp = Convert.ToInt16(dl5.config?.profilePeriod ?? 0);
        Inizio.Profstp =
        [
            (byte)(profstp & 0xFF),
            (byte)((profstp >> 8) & 0xFF)
        ];

        var profSpettroTime = Convert.ToInt16(dl5.config?.spectrePeriod ?? 0);
        Inizio.ProfSpettroTime =
        [
            (byte)(profSpettroTime & 0xFF),
            (byte)((profSpettroTime >> 8) & 0xFF)
        ];

        var integrationTime = Convert.ToInt16(dl5.config?.integrationTime ?? 0);
        Inizio.IntegrationTime =
        [
            (byte)(integrationTime & 0xFF),
            (byte)((integrationTime >> 8) & 0xFF)
        ];

        var backErase = Convert.ToInt16(dl5.config?.backErase ?? 0);
        Inizio.BackErase =
        [
            (byte)(backErase & 0xFF),
            (byte)((backErase >> 8) & 0xFF)
        ];

        Inizio.SlmInt = new byte[2];

        var exchangeRate = Convert.ToInt16(dl5.config?.exchangeRate ?? 0);
        Inizio.ExchangeRate =
        [
            (byte)(exchangeRate & 0xFF),
            (byte)((exchangeRate >> 8) & 0xFF)
        ];

        var threshold = Convert.ToInt16(dl5.config?.threshold ?? 0);
        Inizio.Threshold =
        [
            (byte)(threshold & 0xFF),
            (byte)((threshold >> 8) & 0xFF)
        ];

        var overload = Convert.ToInt16(dl5.config?.overload ?? 0);
        Inizio.OverloadThreshold =
        [
            (byte)(overload & 0xFF),
            (byte)((overload >> 8) & 0xFF)
        ];

        var l1 = Convert.ToInt16(dl5.config?.L1 ?? 0);
        Inizio.L1 =
        [
            (byte)(l1 & 0xFF),
            (byte)((l1 >> 8) & 0xFF)
        ];

        var l2 = Convert.ToInt16(dl5.config?.L2 ?? 0);
        Inizio.L2 =
        [
            (byte)(l2 & 0xFF),
            (byte)((l2 >> 8) & 0xFF)
        ];

        var l3 = Convert.ToInt16(dl5.config?.L3 ?? 0);
        Inizio.L3 =
        [
            (byte)(l3 & 0xFF),
            (byte)((l3 >> 8) & 0xFF)
        ];

        // The five-byte Setup preamble becomes 00 00 01 20 00.
        Setup.Preambolo[3] = 0x20;
        Setup.Preambolo[2] = 0x01;
    }

    /// <summary>
    /// Writes at the stream's current position and neither flushes nor closes it; the caller owns
    /// fs. With defaults the record is 56 + 17 + 5 + 66 = 144 bytes. A null array is skipped, which
    /// shifts every later byte.
    /// </summary>
    public void Save(FileStream fs)
    {
        fs.Write(Inizio.Preambolo);
        fs.Write(Inizio.Time);
        fs.Write(Inizio.Date);
        fs.Write(Inizio.InChannel);
        fs.Write(Inizio.SampleFreq);
        if (Inizio.InAmpl != null)
            fs.Write(Inizio.InAmpl);
        if (Inizio.Samplstp != null)
            fs.Write(Inizio.Samplstp);
        if (Inizio.Profstp != null)
            fs.Write(Inizio.Profstp);
        if (Inizio.ProfSpettroTime != null)
            fs.Write(Inizio.ProfSpettroTime);
        if (Inizio.IntegrationTime != null)
            fs.Write(Inizio.IntegrationTime);
        if (Inizio.BackErase != null)
            fs.Write(Inizio.BackErase);
        if (Inizio.SlmInt != null)
            fs.Write(Inizio.SlmInt);
        if (Inizio.ExchangeRate != null)
            fs.Write(Inizio.ExchangeRate);
        if (Inizio.Threshold != null)
            fs.Write(Inizio.Threshold);
        if (Inizio.OverloadThreshold != null)
            fs.Write(Inizio.OverloadThreshold);
        if (Inizio.L1 != null)
            fs.Write(Inizio.L1);
        if (Inizio.L2 != null)
            fs.Write(Inizio.L2);
        if (Inizio.L3 != null)
            fs.Write(Inizio.L3);
        if (Inizio.L4 != null)
            fs.Write(Inizio.L4);
        
        // Fourteen flag bytes in fixed order. With the InizioSingle defaults, Repstp is written as
        // 0 and PARINDX as 2.
        fs.WriteByte(Inizio.AcousticFieldOnOff);
        fs.WriteByte(Inizio.WShield);
        fs.WriteByte(Inizio.EnvironmentOnOff);
        fs.WriteByte(Inizio.Repstp);
        fs.WriteByte(Inizio.Evntrg);
        fs.WriteByte(Inizio.Statpar);
        fs.WriteByte(Inizio.Specfreq);
        fs.WriteByte(Inizio.Statclass);
        fs.WriteByte(Inizio.Pondfreq);
        fs.WriteByte(Inizio.Fftband);
        fs.WriteByte(Inizio.Classe);
        fs.WriteByte(Inizio.PARINDX);
        fs.WriteByte(Inizio.ReservedNs);
        fs.WriteByte(Inizio.Reserved);
        
        // Writes the 5-byte preamble, then the Parte2 bytes as they stand, then the 12-byte tail.
        fs.Write(Setup.Preambolo);
        if (Setup.Parte2 != null)
            fs.Write(Setup.Parte2);
        if (Setup.Parte3 != null)
            fs.Write(Setup.Parte3);
        
        // Writes 4 bytes, then the body, then the single trailing byte.
        fs.Write(Misure.Preambolo);
        if (Misure.Parte2 != null)
            fs.Write(Misure.Parte2);
        fs.WriteByte(Misure.Parte3);
        
        fs.Write(Fine.Preambolo);
        if (Fine.Parte2 != null)
            fs.Write(Fine.Parte2);
    }
}
