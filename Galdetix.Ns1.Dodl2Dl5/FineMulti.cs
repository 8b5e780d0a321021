/*
 * Writes the closing record: a four-byte preamble, the second-part bytes, then the shared
 * terminator.
 */
namespace Galdetix.Ns1.Dodl2Dl5
{
    public class FineMulti
    {
        public byte[] Preambolo { get; set; } = new byte[4];
        public byte[] Parte2 { get; set; } = new byte[60 + 2];

        internal void Save(FileStream fs)
        {
            fs.Write(Preambolo);
            fs.Write(Parte2);
            Multi.WriteTerminator(fs);
        }
    }
}
