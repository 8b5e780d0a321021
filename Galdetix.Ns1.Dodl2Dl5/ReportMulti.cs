/*
 * Builds one report record from the window of rate report samples ending at timestampIndex.
 * Columns of type MAX or class LXpk take the window maximum, and the others go through
 * FunzioniMatematiche.MediadB. Spectra reuse the base-class averaging. Save writes the preamble
 * and report block, then the spectral blocks allowed by the format flags, then 0x40 and the
 * terminator.
 */
using MiriLia.NsModules;
using MiriLia.NsUtility;
using System.Linq;

namespace Galdetix.Ns1.Dodl2Dl5
{
    public class ReportMulti : MisureMultiBase
    {
        public const byte RECORD_TYPE = 0x13;

        public byte[] Report { get; set; } = new byte[5 * 2];

        public ReportMulti(
            byte[] sessionIdByte,
            Singlemeasures reports,
            Dl5 dl5,
            byte formatoRecord,
            byte rate,
            int timestampIndex)
        {
            _formatoRecord = formatoRecord;
            Preambolo = new byte[] { 0x02, sessionIdByte[0], sessionIdByte[1], RECORD_TYPE, _formatoRecord };
            for (int i = 0; i < reports.config.Length; i++)
            {
                var samples = new double[rate];
                for (int j = 0; j < rate; j++)
                    samples[j] = reports.values[timestampIndex - j].data?.Values.ElementAtOrDefault(i) ?? 0;
                Utility.Set2ByteValue(reports.config[i].type == "MAX" || reports.config[i].parameterClass.Equals("LXpk", StringComparison.InvariantCultureIgnoreCase) ? samples.Max() : FunzioniMatematiche.MediadB(samples), Report, i, 0);
            }

            SetSpectralMeasurements(dl5, timestampIndex, rate);
        }

        internal void Save(FileStream fs)
        {
            fs.Write(Preambolo);
            fs.Write(Report);
            if (HasOctave)
                fs.Write(Octave);
            if (HasTOctave)
                fs.Write(TOctave);
            if (HasOctave || HasTOctave)
                fs.Write(Wb);
            fs.WriteByte(0x40);
            Multi.WriteTerminator(fs);
        }
    }
}
