/*
 * Builds and writes the report setup record. It holds a preamble with record type 0x23, up to five
 * parameter and weighting pairs, an auxiliary weighting byte, three reserved bytes, and then the
 * terminator.
 */
namespace  Galdetix.Ns1.Dodl2Dl5
{
    public class SetupReportMulti
    {
        public byte[] Preambolo { get; set; } = new byte[5];
        public byte[] Parameters { get; set; } = new byte[2 * 5];
        public byte AuxPond { get; set; } = 0x2E;
        public byte[] Reserved { get; set; } = new byte[3];

        /// <summary>
        /// The constructor always replaces this default with the format byte it is given.
        /// </summary>
        private byte _formatoRecord = 0x05;

        public SetupReportMulti(List<(byte, byte)> pars, byte[] sessionIdByte, byte formatoRecord)
        {
            _formatoRecord = formatoRecord;
            Preambolo = new byte[] { 0x02, sessionIdByte[0], sessionIdByte[1], 0x23, _formatoRecord };
            if (pars.Count > 0)
            {
                // Pairs beyond five are ignored, and unused slots stay zero.
                for (int i = 0; i < pars.Count && i < 5; i++)
                {
                    Parameters[i * 2] = pars[i].Item1;
                    Parameters[i * 2 + 1] = pars[i].Item2;
                }
            }
        }

        internal void Save(FileStream fs)
        {
            fs.Write(Preambolo);
            fs.Write(Parameters);
            fs.WriteByte(AuxPond);
            fs.Write(Reserved);
            Multi.WriteTerminator(fs);
        }
    }
}
