/*
 * Builds the per-interval measurement records. MisureMultiBase holds the shared preamble and the
 * octave and third-octave buffers, and it fills each band with the mean of the rate samples that
 * end at timestampIndex. MisureMulti adds SLM values and a profile block taken from the same
 * window. The format byte is a bitmask of Multi flags, and Save writes a block only when its flag
 * is set, so a filled buffer without a flag is left out of the file.
 */
using MiriLia.NsModules;
using System.Linq;

namespace Galdetix.Ns1.Dodl2Dl5
{
    public class MisureMultiBase
    {
        public const int OCTAVE_BANDS = 11;
        public const int TOCTAVE_BANDS = 32;
        /// <summary>
        /// Bitmask of Multi.FLAG_* values, which derived constructors set before any Has* property
        /// or Save reads it.
        /// </summary>
        public byte _formatoRecord;

        public bool HasOctave => (_formatoRecord & Multi.FLAG_OCTAVE) > 0;
        public bool HasTOctave => (_formatoRecord & Multi.FLAG_TOCTAVE) > 0;

        protected void SetSpectralMeasurements(Dl5 dl5, int timestampIndex, int rate)
        {
            if (dl5.octaveMeasures != null)
            {
                var octaveVals = dl5.octaveMeasures.values;
                SetOctaveValues(octaveVals, OCTAVE_BANDS, Octave, timestampIndex, rate);
            }
            if (dl5.thirdOctaveMeasures != null)
            {
                var ToctaveVals = dl5.thirdOctaveMeasures.values;
                SetOctaveValues(ToctaveVals, TOCTAVE_BANDS, TOctave, timestampIndex, rate);
            }
        }

        protected void SetOctaveValues(IMeasureMultipleValue[] octaveValues, int numBands, byte[] misuraOctave, int timestampIndex, int rate)
        {
            // The spectrum is skipped when the series is too short. The window reads indices
            // timestampIndex down to timestampIndex - rate + 1, and Multi builds records only once
            // a full group exists, which keeps those indices non-negative.
            if (octaveValues.Length > timestampIndex)
            {
                var firstEntry = octaveValues[timestampIndex].data.FirstOrDefault();
                // The band count comes from the first data entry at the index and is capped at
                // numBands, so the numBands * 2 byte buffer gets at most numBands values.
                for (int i = 0; i < firstEntry.Value.Count && i < numBands; i++)
                {
                    var bandSamples = new double[rate];
                    for (int j = 0; j < rate; j++)
                        bandSamples[j] = octaveValues[timestampIndex - j].data.First().Value.ElementAt(i) ?? 0;

                    Utility.Set2ByteValue(bandSamples.Average(), misuraOctave, i, 0);
                }
            }
        }

        public byte[] Preambolo { get; set; } = new byte[5];
        public byte[] Octave { get; set; } = new byte[OCTAVE_BANDS * 2];
        public byte[] TOctave { get; set; } = new byte[TOCTAVE_BANDS * 2];
        public byte[] Wb { get; set; } = new byte[2];
    }
    public class MisureMulti : MisureMultiBase
    {
        public const byte RECORD_TYPE = 0x12;

        public MisureMulti(
            byte formatoRecord,
            byte[] sessionIdByte,
            Dl5 dl5,
            Singlemeasures slm,
            Singlemeasures prof,
            byte rate,
            int timestampIndex)
        {
            _formatoRecord = formatoRecord;
            // The preamble is the constant 0x02, the high and low session-id bytes, the record
            // type and the format byte.
            Preambolo = new byte[] { 0x02, sessionIdByte[0], sessionIdByte[1], RECORD_TYPE, _formatoRecord };
            // Each SLM column averages the rate samples that end at timestampIndex, or takes their
            // maximum when its type is MAX. For example, rate 5 at index 9 uses samples 9 down to
            // 5. A missing data row or column counts as 0.
            for (int i = 0; i < slm.config.Length; i++)
            {
                var samples = new double[rate];
                for (int j = 0; j < rate; j++)
                    samples[j] = slm.values[timestampIndex - j].data?.Values.ElementAtOrDefault(i) ?? 0;
                Utility.Set2ByteValue(slm.config[i].type == "MAX" ? samples.Max() : samples.Average(), SLM, i, 0);
            }
            // The profile block is sized for one count byte plus two bytes per sample, so rate 5
            // gives 11 bytes. The samples are read oldest first, starting at index timestampIndex
            // + 1 - rate.
            Profile = new byte[rate * 2 + 1];
            Profile[0] = rate;
            for (int i = 0; i < rate; i++)
            {
                var profData = prof.values[timestampIndex + 1 - rate + i].data?.Values.ElementAtOrDefault(0);
                // A missing profile sample leaves its two bytes at zero.
                if (profData != null)
                    Utility.Set2ByteValue(profData.GetValueOrDefault(), Profile, i, 1);
            }

            SetSpectralMeasurements(dl5, timestampIndex, rate);
        }

        public byte[] Profile { get; set; } = new byte[3];
        public byte[] SLM { get; set; } = new byte[2 * 5];


        public bool HasSlm => (_formatoRecord & Multi.FLAG_SLM) > 0;
        public bool HasProfile => (_formatoRecord & Multi.FLAG_PROFILE) > 0;

        internal void Save(FileStream fs)
        {
            fs.Write(Preambolo);
            if (HasSlm)
                fs.Write(SLM);
            if (HasProfile)
                fs.Write(Profile);
            if (HasOctave)
                fs.Write(Octave);
            if (HasTOctave)
                fs.Write(TOctave);
            // The Wb block goes with either spectrum, and a fixed 0x40 byte then precedes the
            // terminator.
            if (HasOctave || HasTOctave)
                fs.Write(Wb);
            fs.WriteByte(0x40);
            Multi.WriteTerminator(fs);
        }
    }
}
