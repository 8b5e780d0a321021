/*
 * Converts one Dl5 session into the multi-record file. The constructor derives a format bitmask
 * from the non-empty data sets and fills the opening, setup and closing records. It also groups
 * the single-measure, profile and report series into MisureMulti and ReportMulti records of rate
 * samples each. Save writes the opening record, the setup, the optional report setup, the
 * measurement records with reports interleaved, and then the closing record. Every record preamble
 * shares the session-id bytes, and reports use the format byte with the profile flag cleared.
 */
using System.Text;
using MiriLia.NsModules;

namespace Galdetix.Ns1.Dodl2Dl5
{
    public class Multi : BaseLogged
    {
        private byte[] _sessionIdByte;
        private byte _formatoRecord;
        private byte _formatoRecordReport;
        public InizioMulti Inizio { get; set; } = new();
        public SetupMulti Setup { get; set; } = new();
        public SetupReportMulti? SetupReport { get; set; }
        public List<MisureMulti> Misure { get; set; } = new();
        public List<ReportMulti> Reports { get; set; } = new();
        public FineMulti Fine { get; set; } = new();

        public Multi(
            Dl5 dl5, Singlemeasures slm, Singlemeasures prof, Singlemeasures? reports,
            short sessionId, string sectionName)
        {
            // The session id is split high byte first, so 0x0102 gives [0x01, 0x02].
            _sessionIdByte = new byte[] { (byte)(sessionId >> 8), (byte)(sessionId & 0xFF) };
            _formatoRecord = GetFormatoRecord(dl5, slm, prof);
            // Reports carry no profile block, so their format byte keeps only the SLM and spectral
            // flags; for example, 0x07 becomes 0x05.
            _formatoRecordReport = (byte)(_formatoRecord & ~FLAG_PROFILE);
            Inizio.Preambolo = new byte[] { 0x02, _sessionIdByte[0], _sessionIdByte[1], 0x92, _formatoRecord };
            // Time is stored as seconds, minutes, hours and the date as day, month, two-digit
            // year, both taken from the earliest timestamp.
            Inizio.Time = [(byte)dl5.minTimestamp.Second, (byte)dl5.minTimestamp.Minute, (byte)dl5.minTimestamp.Hour];
            Inizio.Date = [(byte)dl5.minTimestamp.Day, (byte)dl5.minTimestamp.Month, (byte)(dl5.minTimestamp.Year % 100)];
            Inizio.InChannel = new byte[2];
            Inizio.SampleFreq = new byte[2];
            Inizio.InAmpl = new byte[2];
            Inizio.Samplstp = new byte[] { 0x00, 0x02 };
            Inizio.Profstp = GetProfilePeriod(prof.config);
            // This is set only when octave data has values; otherwise it stays as two zero bytes.
            Inizio.ProfSpettroTime = dl5.octaveMeasures != null && dl5.octaveMeasures.values.Length > 0 ?
                                        GetProfiloSpettroTime(slm.config) : new byte[2];
            Inizio.IntegrationTime = GetIntegrationTime(dl5);
            Inizio.BackErase = GetEraseTime();
            Inizio.SlmInt = new byte[2];
            // Classe becomes 1 when any report column has class lxieq, compared
            // case-insensitively; otherwise it keeps its inherited value.
            if (reports?.config.FirstOrDefault(c => c.parameterClass.Equals("lxieq", StringComparison.OrdinalIgnoreCase)) != null)
                Inizio.Classe = 1;

            Setup.Preambolo = new byte[] { 0x02, _sessionIdByte[0], _sessionIdByte[1], 0x22, _formatoRecord };
            var SlmPars = GetParametersSlm(slm.config);
            // Each pair fills a parameter byte then a weighting byte. GetParametersSlm drops
            // unknown classes, so the pairs are packed without gaps.
            for (int i = 0; i < SlmPars.Count; i++)
            {
                Setup.SLM[i * 2] = SlmPars[i].Item1;
                Setup.SLM[i * 2 + 1] = SlmPars[i].Item2;
            }
            var ProfilePars = GetParametersProfile(prof.config);
            // With an empty or unrecognised profile config, the pair stays 255 and 0x00.
            Setup.Profile[0] = ProfilePars.Item1;
            Setup.Profile[1] = ProfilePars.Item2;

            if (reports != null)
            {
                var pars = GetParametersSlm(reports.config, true);
                SetupReport = new SetupReportMulti(pars, _sessionIdByte, _formatoRecordReport);
            }

            SetMisure(slm, prof, dl5);
            if (reports != null)
                SetReports(reports, dl5, (prof.config.FirstOrDefault() ?? dl5.singleMeasures.config[0]).period, _formatoRecordReport);

            Fine.Preambolo = new byte[] { 0x02, _sessionIdByte[0], _sessionIdByte[1], 0x42, _formatoRecord };
            // The section name is padded with spaces to at least 60 ASCII characters, and longer
            // names are kept whole, which replaces the 62-byte default.
            Fine.Parte2 = Encoding.ASCII.GetBytes(sectionName.PadRight(60, ' ')).ToArray();
        }

        /// <summary>
        /// Bits of the format byte; each one marks a block that Save writes in every record of the
        /// session.
        /// </summary>
        public const byte FLAG_SLM = 0b00000001;
        public const byte FLAG_PROFILE = 0b00000010;
        public const byte FLAG_OCTAVE = 0b00000100;
        public const byte FLAG_TOCTAVE = 0b00001000;

        public const int PERIODO_SLM = 500; //milliseconds
        public const int PERIODO_REPORT = 1000; //milliseconds
        public static void WriteTerminator(FileStream fs)
        {
            fs.Write([0xFF, 0x03]);
        }

        public void Save(FileStream fs)
        {
            Inizio.Save(fs);
            Setup.Save(fs, _formatoRecord);
            if (SetupReport != null)
                SetupReport.Save(fs);
            // One report is interleaved after every indice measurement records; e.g. 120 records
            // and 2 reports give indice 60, so report 0 follows record 60 and report 1
            // follows record 120.
            var indice = Reports.Count > 0 ? Misure.Count / Reports.Count : 0;
            for (int i = 0; i < Misure.Count; i++)
            {
                Misure[i].Save(fs);
                // The bound check keeps leftover records from indexing past
                // the report list.
                if (indice > 0 && (i + 1) % indice == 0 && ((i + 1) / indice) - 1 < Reports.Count)
                    Reports[((i + 1) / indice) - 1].Save(fs);
            }
            Fine.Save(fs);
        }

        private byte GetFormatoRecord(Dl5 dl5, Singlemeasures slm, Singlemeasures prof)
        {
            // The SLM flag is assigned and the later flags are ORed in, so SLM plus octave gives
            // 0x05. A null spectral set leaves its flag clear.
            byte formatoRecord = 0x00;
            if (slm != null && slm.config.Length > 0)
                formatoRecord = FLAG_SLM;
            if (prof != null && prof.config.Length > 0)
                formatoRecord |= FLAG_PROFILE;
            if (dl5.octaveMeasures?.values.Length > 0)
                formatoRecord |= FLAG_OCTAVE;
            if (dl5.thirdOctaveMeasures?.values.Length > 0)
                formatoRecord |= FLAG_TOCTAVE;
            return formatoRecord;
        }

        private void SetMisure(Singlemeasures slm, Singlemeasures prof, Dl5 dl5)
        {
            // Number of profile samples per measurement record; e.g. a 100 ms profile gives
            // 500/100 = 5, and a 1000 ms one a record per sample. Without a profile the period of
            // the single-measure rows is used.
            byte rate = (byte)Math.Max(1, PERIODO_SLM / (prof.config.FirstOrDefault() ?? dl5.singleMeasures.config[0]).period);
            // Only complete groups produce a record, so trailing samples are dropped; for example,
            // 12 samples at rate 5 give records at 4 and 9. A period that does not divide 500
            // truncates, so 300 ms gives rate 1.
            for (int i = 0; i < slm!.values.Length; i++)
            {
                // A record is built at the last sample of each full group of rate samples; e.g.
                // rate 5 gives i = 4, 9, 14.
                if ((i + 1) % rate == 0)
                {
                    var misura = new MisureMulti(_formatoRecord, _sessionIdByte, dl5, slm, prof, rate, i);
                    Misure.Add(misura);
                }
            }
        }

        private void SetReports(Singlemeasures reports, Dl5 dl5, double periodProf, byte formatoRecord)
        {
            // Samples per report: a 100 ms period gives 10, and 500 ms gives 2.
            byte rate = (byte)(PERIODO_REPORT / periodProf);
            for (int i = 0; i < reports.values.Length; i++)
            {
                // The i != 0 check matters only when rate is 1, where it skips a report at the
                // first sample. Rate 10 gives reports at indices 9, 19 and 29.
                if ((i + 1) % rate == 0 && i != 0)
                {
                    var report = new ReportMulti(_sessionIdByte, reports, dl5, formatoRecord, rate, i);
                    Reports.Add(report);
                }
            }
        }

        private (byte, byte) GetParametersProfile(SingleMeasureConfig[] config)
        {
            (byte, byte) profilePars = (255, 0x00);
            if (config.Length > 0)
            {
                var par = GetParameter(config[0], true);
                if (par != 255)
                {
                    profilePars.Item1 = par;
                    profilePars.Item2 = GetPonderationAttr(config[0]);
                }
            }
            return profilePars;
        }

        private List<(byte, byte)> GetParametersSlm(SingleMeasureConfig[] config, bool report = false)
        {
            List<(byte, byte)> pars = new List<(byte, byte)>();
            for (int i = 0; i < config.Length; i++)
            {
                // The report flag switches lxsp, lxeq and lxieq to their report codes.
                var par = GetParameter(config[i], false, report);
                if (par != 255)
                {
                    var att = GetPonderationAttr(config[i]);
                    pars.Add((par, att));
                }
            }
            return pars;
        }

        private byte GetPonderationAttr(SingleMeasureConfig singleMeasureConfig)
        {
            byte pond = 0x00;
            // The match is case-sensitive, so any other letter, including a lower-case one, leaves
            // 0x00.
            switch (singleMeasureConfig.pond)
            {
                case "A":
                    pond = 0x2E;
                    break;
                case "C":
                    pond = 0x2D;
                    break;
                case "Z":
                    pond = 0x2C;
                    break;
            }
            return pond;
        }

        private byte GetParameter(SingleMeasureConfig singleMeasureConfig, bool profile = false, bool report = false)
        {
            byte parametro = 255;
            // The class is matched case-insensitively and yields a code for the profile, report or
            // SLM context. lxpk outside a profile depends on the MAX type, lxieq ignores the
            // profile flag, and unknown classes return 255, which callers filter out.
            switch (singleMeasureConfig.parameterClass.ToLower())
            {
                case "lxsp":
                    parametro = profile ? (byte)3 : report ? (byte)3 : (byte)5;
                    break;
                case "lxeq":
                    parametro = profile ? (byte)1 : report ? (byte)1 : (byte)3;
                    break;
                case "lxpk":
                    parametro = profile ? (byte)0 : singleMeasureConfig.type == "MAX" ? (byte)1 : (byte)0;
                    break;
                case "lxfp":
                    parametro = profile ? (byte)2 : (byte)4;
                    break;
                case "lxieq":
                    parametro = report ? (byte)9 : (byte)31;
                    break;
            }
            return parametro;
        }

        private byte[] GetEraseTime()
        {
            // This always returns two zero bytes.
            byte[] eraseTime = new byte[2];
            return eraseTime;
        }

        private byte[] GetProfilePeriod(SingleMeasureConfig[] config)
        {
            // Only exact 100, 500 and 1000 ms periods are accepted and any other period throws. An
            // empty config yields two zero bytes.
            if (config.Length > 0)
                switch (config[0].period)
                {
                    case 100.0:
                        return new byte[2] { 0x00, 0x10 };
                    case 500.0:
                        return new byte[2] { 0x00, 0x02 };
                    case 1000.0:
                        return new byte[2] { 0x00, 0x03 };
                    default:
                        throw new Error(Errors.ProfilePeriodNotSupported, [config[0].period.ToString("F1")]);
                }
            return new byte[2];
        }

        private byte[] GetProfiloSpettroTime(SingleMeasureConfig[] config)
        {
            // This accepts the same periods as GetProfilePeriod, but 100 and 500 ms share one
            // code.
            if (config.Length > 0)
                switch (config[0].period)
                {
                    case 100.0:
                        return new byte[2] { 0x00, 0x02 };
                    case 500.0:
                        return new byte[2] { 0x00, 0x02 };
                    case 1000.0:
                        return new byte[2] { 0x00, 0x03 };
                    default:
                        throw new Error(Errors.ProfilePeriodNotSupported, [config[0].period.ToString("F1")]);
                }
            return new byte[2];
        }

        private byte[] GetIntegrationTime(Dl5 dl5)
        {
            // The result is a unit byte then a count: seconds under a minute, minutes under an
            // hour, otherwise hours. Fractions truncate, so 90 minutes gives [0x02, 1].
            TimeSpan ts = dl5.maxTimestamp - dl5.minTimestamp;

            if (ts < TimeSpan.FromMinutes(1))
                return [0x00, (byte)(ts.TotalSeconds)];
            if (ts < TimeSpan.FromHours(1))
                return [0x01, (byte)(ts.TotalMinutes)];
            return [0x02, (byte)(ts.TotalHours)];
        }
    }
}
