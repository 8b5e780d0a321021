/*
 * Setup block: a five-byte preamble, a body that starts empty, and a 12-byte tail.
 */
namespace Galdetix.Ns1.Dodl2Dl5;

public class SetupBase
{
    public byte[] Preambolo { get; set; } = new byte[5];
    
    public byte[] Parte2 { get; set; } = [];
    
    public byte[] Parte3 { get; set; } = new byte[12];
}
