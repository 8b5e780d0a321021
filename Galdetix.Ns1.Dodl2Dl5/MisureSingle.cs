/*
 * Measurement block: a four-byte preamble, a body that starts empty, and one trailing byte.
 */
namespace Galdetix.Ns1.Dodl2Dl5;

public class MisureSingle
{
    public byte[] Preambolo { get; set; } = new byte[4];
    
    public byte[] Parte2 { get; set; } = [];
    
    public byte Parte3 { get; set; }
}
