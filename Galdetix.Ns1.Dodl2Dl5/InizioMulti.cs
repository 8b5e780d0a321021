/*
 * Serializes the opening record by writing its inherited header fields to the stream in a fixed
 * order: multi-byte arrays first, then single-byte settings and reserved bytes, then the shared
 * terminator. Each array is written at whatever length the caller assigned, so the record length
 * depends on how Multi filled these fields.
 */
namespace Galdetix.Ns1.Dodl2Dl5
{
    public class InizioMulti : InizioBase
    {
        /// <summary>
        /// This is only the default, because Multi replaces it with two zero bytes before the
        /// record is saved.
        /// </summary>
        public override byte[] SlmInt { get; set; } = [0x00, 0x01];

        internal void Save(FileStream fs)
        {
            fs.Write(Preambolo);
            fs.Write(Time);
            fs.Write(Date);
            fs.Write(InChannel);
            fs.Write(SampleFreq);
            fs.Write(InAmpl);
            fs.Write(Samplstp);
            fs.Write(Profstp);
            fs.Write(ProfSpettroTime);
            fs.Write(IntegrationTime);
            fs.Write(BackErase);
            fs.Write(SlmInt);
            fs.Write(ExchangeRate);
            fs.Write(Criterion);
            fs.Write(Threshold);
            fs.Write(OverloadThreshold);
            fs.Write(L1);
            fs.Write(L2);
            fs.Write(L3);
            fs.Write(L4);
            fs.WriteByte(AcousticFieldOnOff);
            fs.WriteByte(WShield);
            fs.WriteByte(EnvironmentOnOff);
            fs.WriteByte(Repstp);
            fs.WriteByte(Evntrg);
            fs.WriteByte(Statpar);
            fs.WriteByte(Specfreq);
            fs.WriteByte(Statclass);
            fs.WriteByte(Pondfreq);
            fs.WriteByte(Fftband);
            fs.WriteByte(Classe);

            fs.WriteByte(PARINDX);
            fs.WriteByte(ReservedNs);
            fs.WriteByte(Reserved);

            Multi.WriteTerminator(fs);
        }
    }
}
