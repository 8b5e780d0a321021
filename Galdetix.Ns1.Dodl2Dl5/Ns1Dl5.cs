/*
 * Builds the binary Ns1 dl5 layout from one or more Dl5 results: a 64-byte header followed by
 * sections. GetSlm splits the single-measure parameters into an SLM set and a report set, and
 * GetProf picks one profile parameter. FilterSingleMeasureValues trims each measurement row to the
 * chosen parameters, and AppendFromDodl combines these into a Multi section. Save writes the
 * header and then each section in insertion order.
 */
using MiriLia.RavenDb.Entities;
using MiriLia.NsModules;
using MiriLia.NsModules.Legacy;
using MiriLia.NsModules.Ns1;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Galdetix.Ns1.Dodl2Dl5
{
    public class Ns1Dl5 : BaseLogged
    {
        /// <summary>
        /// Unused header bytes stay 0xFF; the constructor writes 0xBA at byte 0 and the instrument
        /// model and serial from offset 1.
        /// </summary>
        public byte[] Header { get; set; } = new byte[64];
        public List<object> Sezioni { get; set; } = new List<object>();
        List<string> _reports = new List<string>();

        public Ns1Dl5(Dl5 dl5, List<string> reports, string sectionName)
        {
            Array.Fill(Header, (byte)0xFF);
            Header[0] = 0xBA;
            var strumento = dl5.StrumentiMisurazione.FirstOrDefault(s => s.Strumento == StrumentazioneEnum.FONOMETRO);
            if (strumento == null)
            {
                throw new Error(Errors.InstrumentInfoNotFound);
            }

            // The model is left-aligned and space-padded to 13 characters, so model AB1 with
            // serial 123 gives AB1, ten spaces, then 123, 16 bytes; text longer than 63 bytes
            // would make Array.Copy throw.
            byte[] modelAndSerial = Encoding.ASCII.GetBytes($"{strumento.Model,-13}{strumento.SerialNumber}");
            Array.Copy(modelAndSerial, 0, Header, 1, modelAndSerial.Length);
            // A new instance therefore already holds the first file's section, if that file has
            // single measures.
            AppendFromDodl(dl5, reports, sectionName);
        }

        public void Save(string filePath)
        {
            // FileMode.Create replaces any existing file at the path.
            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                fs.Write(Header);
                foreach (var sezione in Sezioni)
                {
                    // Entries that are neither Single nor Multi add nothing to the file.
                    switch (sezione)
                    {
                        case Single single:
                            single.Save(fs);
                            break;
                        case Multi multi:
                            multi.Save(fs);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Build Singlemeasures SLM con fascia 1 e 2
        /// </summary>
        private (Singlemeasures?, Singlemeasures?) GetSlm(Dl5 dl5, List<string> reports)
        {
            (Singlemeasures? ret, Singlemeasures? ret2) result = (ret: null!, ret2: null!);
            // With no single measures both results stay null, and AppendFromDodl then adds no
            // section.
            if (dl5.singleMeasures != null)
            {
                result.ret = new Singlemeasures();
                result.ret2 = new Singlemeasures();
                var configsSLM = new List<SingleMeasureConfig>();
                var configsReports = new List<SingleMeasureConfig>();
                // Two row arrays are built, one per output, because FilterSingleMeasureValues
                // removes keys from the rows it is given.
                var valuesSLMData = dl5.singleMeasures.values.Select(v => new SingleMeasureValue { timestamp = v.timestamp, data = v.data?.ToDictionary() ?? new() }).ToArray();
                var valuesReportsData = dl5.singleMeasures.values.Select(v => new SingleMeasureValue { timestamp = v.timestamp, data = v.data?.ToDictionary() ?? new() }).ToArray();

                for (int i = 0; i < dl5.singleMeasures.config.Length; i++)
                {
                    var smc = dl5.singleMeasures.config[i];
                    // Parameters of class lxfp or of type MIN go to neither set; the rest go to
                    // the report set when their lowercased label is in reports, otherwise to the
                    // SLM set.
                    if (smc.parameterClass.Equals("lxfp", StringComparison.InvariantCultureIgnoreCase) || smc.type == "MIN")
                    {
                        // loudness / dBi= curve di ponderazione
                        continue;
                    }
                    if (reports.Contains(smc.label.ToLower()))
                    {
                        configsReports.Add(smc);
                    }
                    else
                    {
                        configsSLM.Add(smc);
                    }
                }

                result.ret.config = configsSLM.ToArray();
                result.ret2.config = configsReports.ToArray();

                FilterSingleMeasureValues(result.ret, configsSLM, valuesSLMData);
                FilterSingleMeasureValues(result.ret2, configsReports, valuesReportsData);
            }

            return result;
        }

        private Singlemeasures? GetProf(Dl5 dl5)
        {
            Singlemeasures? ret = null;
            if (dl5.singleMeasures != null)
            {
                ret = new Singlemeasures();
                var configs = new List<SingleMeasureConfig>();
                var valuesData = dl5.singleMeasures.values.Select(v => new SingleMeasureValue { timestamp = v.timestamp, data = v.data.ToDictionary() }).ToArray();
                for (int i = 0; i < dl5.singleMeasures.config.Length; i++)
                {
                    var smc = dl5.singleMeasures.config[i];
                    // Only the first parameter of class lxfp with A weighting is kept, so the
                    // profile has at most one parameter.
                    if (smc.parameterClass.Equals("lxfp", StringComparison.InvariantCultureIgnoreCase) && smc.pond == "A")
                    {
                        // loudness / dBi= curve di ponderazione
                        configs.Add(smc);
                        break;
                    }
                }
                ret.config = configs.ToArray();
                FilterSingleMeasureValues(ret, configs, valuesData);
            }
            return ret;
        }

        private void FilterSingleMeasureValues(Singlemeasures? ret, List<SingleMeasureConfig> configs, SingleMeasureValue[] smv)
        {
            // Matching ignores case: with a measureId of LAeq, a row holding laeq and LCpk keeps
            // laeq and loses LCpk.
            HashSet<string> configIds = configs.Select(c => c.measureId).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
            foreach (var value in smv)
            {
                var keysToRemove = value.data.Keys.Except(configIds, StringComparer.InvariantCultureIgnoreCase).ToList();
                foreach (var key in keysToRemove)
                {
                    value.data.Remove(key);
                }
            }
            ret.values = smv.ToArray();
        }

        internal void AppendFromDodl(Dl5 dl5, List<string> reports, string sectionName)
        {
            var result = GetSlm(dl5, reports);
            // Each set may hold at most five parameters; more aborts the append by throwing, which
            // ToDl5 catches.
            if (result.Item1?.config.Length > 5)
            {
                throw new Error(Errors.TooManyParametersInReport, result.Item1.config.Length.ToString());
            }
            if (result.Item2?.config.Length > 5)
            {
                throw new Error(Errors.TooManyParametersInReport, result.Item2.config.Length.ToString());
            }

            var prof = GetProf(dl5);
            // Both come from the same dl5.singleMeasures check, so a section is added exactly when
            // single measures exist.
            if (result.Item1 != null && prof != null)
            {
                this.Sezioni.Add(new Multi(dl5, result.Item1, prof, result.Item2, 1, sectionName));
            }
        }
    }
}
