/*
 * Closing block: a four-byte preamble followed by 62 bytes, both zero until assigned.
 */
namespace Galdetix.Ns1.Dodl2Dl5;

public class FineSingle
{
    public byte[] Preambolo { get; set; } = new byte[4];
    
    public byte[] Parte2 { get; set; } = new byte[62];
}
