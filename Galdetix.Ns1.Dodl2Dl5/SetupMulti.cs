/*
 * Holds the setup record and writes its preamble, the SLM and profile blocks, and the spectral
 * block only when the format byte has an octave or third-octave flag. It then writes the inherited
 * Parte3 when present, followed by the terminator. Multi fills SLM and Profile directly. SetParte2
 * changes SLM only for the Slm group and accepts the other groups without change.
 */
namespace Galdetix.Ns1.Dodl2Dl5
{
    public class SetupMulti : SetupBase
    {
        public byte[] SLM { get; set; } = new byte[2 * 5];
        public byte[] Profile { get; set; } = new byte[2];
        public byte[] Spectral { get; set; } = new byte[5];

        public void SetParte2(GruppoSingle gruppo, List<ParametersSlm> parameters)
        {
            switch (gruppo)
            {
                case GruppoSingle.Slm:
                    SetParametersSlm(parameters);
                    break;
                case GruppoSingle.Profile:
                    break;
                case GruppoSingle.Spectral:
                    break;
                case GruppoSingle.FFT:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(gruppo), "Gruppo non supportato");
            }
        }


        private void SetParametersSlm(List<ParametersSlm> parameters)
        {
            // At most five parameters are taken. Only the first byte of each pair is set, so the
            // weighting byte keeps its previous value.
            for (int i = 0; i < parameters.Count && i < 5; i++)
            {
                SLM[i * 2] = (byte)parameters[i];
            }
        }

        internal void Save(FileStream fs, byte formatoRecord)
        {
            fs.Write(Preambolo);
            fs.Write(SLM);
            fs.Write(Profile);
            if ((formatoRecord & Multi.FLAG_OCTAVE) > 0 || (formatoRecord & Multi.FLAG_TOCTAVE) > 0)
                fs.Write(Spectral);
            if (Parte3 != null)
                fs.Write(Parte3);
            Multi.WriteTerminator(fs);
        }

    }
}
