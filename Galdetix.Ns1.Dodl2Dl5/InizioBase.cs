/*
 * Default header fields: a preamble, time, date, a run of two-byte settings and fourteen one-byte
 * flags. Everything is zero except Repstp and PARINDX, which start at 0x01. InizioSingle hides
 * most of these members with new, so which value is read depends on the static type of the
 * reference used.
 */
namespace Galdetix.Ns1.Dodl2Dl5;

/// <summary>
/// Time, Date and Criterion are not redeclared in InizioSingle, so both types share a single copy
/// of them. The other members have a separate copy in each type.
/// </summary>
public class InizioBase
{
    /// <summary>
    /// Five bytes by default, but the length written is whatever array is assigned; Single's
    /// constructor replaces it with four bytes.
    /// </summary>
    public byte[] Preambolo { get; set; } = new byte[5];
    
    // Tempo: ss.mm.hh (3byte)
    public byte[] Time { get; set; } = new byte[3];

    // Data: gg.mm.aa (3byte)
    public byte[] Date { get; set; } = new byte[3];
    
    // InChannel
    public byte[] InChannel { get; set; } = new byte[2];
    
    // SampleFreq
    public byte[] SampleFreq { get; set; } = new byte[2];
    
    // InAmpl: controllo di amplificazione dell?ingresso
    public byte[] InAmpl { get; set; } = new byte[2];
    
    // Samplstp
    public byte[] Samplstp { get; set; } = new byte[2];
    
    // Profstp
    public byte[] Profstp { get; set; } = new byte[2];
    
    // ProfSpettroTime
    public byte[] ProfSpettroTime { get; set; } = new byte[2];
    
    // IntegrationTime
    public byte[] IntegrationTime { get; set; } = new byte[2];
    
    // BackErase
    public byte[] BackErase { get; set; } = new byte[2];
    
    // SlmInt
    public virtual byte[] SlmInt { get; set; } = new byte[2];
    
    // ExchangeRate
    public byte[] ExchangeRate { get; set; } = new byte[2];
    
    // Criterion
    public byte[] Criterion { get; set; } = new byte[2];
    
    // Threshold
    public byte[] Threshold { get; set; } = new byte[2];
    
    // OverloadThreshold
    public byte[] OverloadThreshold { get; set; } = new byte[2];
    
    // L1
    public byte[] L1 { get; set; } = new byte[2];
    
    // L2
    public byte[] L2 { get; set; } = new byte[2];
    
    // L3
    public byte[] L3 { get; set; } = new byte[2];
    
    // L4
    public byte[] L4 { get; set; } = new byte[2];
    
    // AcousticFieldOnOff
    public byte AcousticFieldOnOff { get; set; }
    
    // WShield
    public byte WShield { get; set; }
    
    // EnvironmentSetting
    public byte EnvironmentOnOff { get; set; }
    
    // Repstp
    public byte Repstp { get; set; } = 0x01;
    
    // Evntrg
    public byte Evntrg { get; set; }
    
    // Statpar
    public byte Statpar { get; set; }
    
    // Specfreq
    public byte Specfreq { get; set; }
    
    // Statclass
    public byte Statclass { get; set; }
    
    // Pondfreq
    public byte Pondfreq { get; set; }
    
    // Fftband
    public byte Fftband { get; set; }
    
    // Classe
    public byte Classe { get; set; } = 0x00;
    
    // Parindx
    public byte PARINDX { get; set; } = 0x01;
    
    // Reserved
    public byte ReservedNs { get; set; }
    
    // Reserved
    public byte Reserved { get; set; }
}
