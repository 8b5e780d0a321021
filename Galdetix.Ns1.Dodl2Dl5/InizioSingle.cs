/*
 * Redeclares most InizioBase header fields with new, giving them separate storage. A value set
 * through an InizioSingle reference is not seen through an InizioBase reference. Single types its
 * Inizio as InizioSingle, so these members are the ones it fills and writes.
 */
namespace Galdetix.Ns1.Dodl2Dl5;


public class InizioSingle : InizioBase
{
    public new byte AcousticFieldOnOff { get; set; }
    
    public new byte WShield { get; set; }
    
    public new byte EnvironmentOnOff { get; set; }
    
    /// <summary>
    /// Defaults to 0 here, whereas the base Repstp starts at 0x01.
    /// </summary>
    public new byte Repstp { get; set; }

    public new byte[] InChannel { get; set; } = new byte[2];
    
    public new byte[] SampleFreq { get; set; } = new byte[2];
    
    public new byte[] InAmpl { get; set; } = new byte[2];
    
    public new byte[] Samplstp { get; set; } = new byte[2];
    
    public new byte[] Profstp { get; set; } = new byte[2];
    
    public new byte[] ProfSpettroTime { get; set; } = new byte[2];
    
    public new byte[] IntegrationTime { get; set; } = new byte[2];
    
    public new byte[] BackErase { get; set; } = new byte[2];
    
    /// <summary>
    /// Hides the virtual base SlmInt rather than overriding it, so a call through InizioBase still
    /// reaches the base property.
    /// </summary>
    public new byte[] SlmInt { get; set; } = new byte[2];
    
    public new byte[] ExchangeRate { get; set; } = new byte[2];
    public new byte[] Threshold { get; set; } = new byte[2];
    public new byte[] OverloadThreshold { get; set; } = new byte[2];
    public new byte[] L1 { get; set; } = new byte[2];
    public new byte[] L2 { get; set; } = new byte[2];
    public new byte[] L3 { get; set; } = new byte[2];
    public new byte[] L4 { get; set; } = new byte[2];
    public new byte Evntrg { get; set; }
    public new byte Statpar { get; set; }
    public new byte Specfreq { get; set; }
    public new byte Statclass { get; set; }
    public new byte Pondfreq { get; set; }
    public new byte Fftband { get; set; }
    public new byte Classe { get; set; }
    /// <summary>
    /// Defaults to 0x02, whereas the base PARINDX defaults to 0x01.
    /// </summary>
    public new byte PARINDX { get; set; } = 0x02;
    public new byte ReservedNs { get; set; }
    public new byte Reserved { get; set; }
}
