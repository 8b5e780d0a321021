/*
 * Merges measurement data into a Dl5 container. The data comes either as JSON or as session
 * objects, and covers time statistics, third-octave (FFT) spectra, and single measures split into
 * global, report and ordinary categories. Each path converts values in place (to local time,
 * normalized, to decibels) and then appends them to the arrays already on the Dl5. Arrays grow
 * with Array.Resize, and configs merge through a comparer-based Union so that equal configs are
 * kept once. FFT appends and array-based single-measure appends run under lockMeasureAdd; the
 * session path and time statistics do not lock. DeserializeTimeStatistics, PrepareDl5SingleMeasure
 * and PrepareFFTMeasure return DateTime.MinValue when there is nothing to merge.
 */
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using log4net;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
        /// <summary>
        /// Merges one time-statistics series into dl5.StatisticsTime, keyed by the label of its
        /// single config. Incoming values whose Timestamp is already stored under that label are
        /// dropped: stored {100,200} with incoming {200,300} appends only 300. Returns
        /// DateTime.MinValue when the config is not exactly one entry, when the values are empty,
        /// or when parsing throws; the exception is logged, not rethrown.
        /// </summary>
        private DateTime DeserializeTimeStatistics(string json, Dl5 dl5, string jsonConfig, SoundMeasure measure, long maxMeasureTimeStamp)
        {
            log.Debug("Begin");
            DateTime dateTimeMax = DateTime.MinValue;
            try
            {
                StatisticsEventConfig[] config = JsonConvert.DeserializeObject<StatisticsEventConfig[]>(jsonConfig);
                TimeStatisticsValue[] values = JsonConvert.DeserializeObject<TimeStatisticsValue[]>(json);
                //Automaticamente prendo solo il primo
                if (config != null && config.Length == 1 && values != null && values.Length != 0)
                {
                    string label = config[0].label;
                    if (!dl5.StatisticsTime.ContainsKey(label))
                        dl5.StatisticsTime.Add(label, new StatisticsTime() { config = config, values = new TimeStatisticsValue[0] });
                    // Read before filtering, so if every incoming value was a duplicate this still
                    // holds the stored array, which is non-empty in that case, and Last() below
                    // reads the existing tail.
                    TimeStatisticsValue[] tempValues = dl5.StatisticsTime[label].values;

					values = values.Where(v => !dl5.StatisticsTime[label].values.Select(v2=>v2.Timestamp).Contains(v.Timestamp)).ToArray();
					if (values.Length != 0)
                    {
                        // Array.Resize allocates a new array holding the old values, and the new
                        // ones are copied after them. Values are appended, not sorted, so Last()
                        // is the newest only when input arrives in time order.
                        Array.Resize<TimeStatisticsValue>(ref tempValues, dl5.StatisticsTime[label].values.Length + values.Length);
                        values.CopyTo(tempValues, dl5.StatisticsTime[label].values.Length);
                        dl5.StatisticsTime[label].values = tempValues;
                    }
                    // The result is converted with _timeZoneId, unlike the FFT and single-measure
                    // paths, which pass an empty zone id.
                    dateTimeMax = tempValues.Last().Timestamp.UnixTimeStampToDateTime(_timeZoneId);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            log.Debug("End");
            return dateTimeMax;
        }


        /// <summary>
        /// Config comes from configSample when it is given; otherwise it is deserialized from
        /// readerConfig, which consumes that reader. Values are turned into local time and then dB
        /// in place before categorizing. Returns DateTime.MinValue when temp is empty or when the
        /// config deserializes to null.
        /// </summary>
        private DateTime PrepareDl5SingleMeasure(Dl5 dl5, JsonSerializer serializer, StringReader readerConfig, SoundMeasure measure, SingleMeasureValue[] temp, SingleMeasureConfig[] configSample = null)
        {
            DateTime dateTimeMax = DateTime.MinValue;

            if (temp.Length != 0)
            {
                IMeasureValue[] values = temp;
                ConvertToLocal(values);
                SingleMeasureConfig[] tempConfig = configSample ?? serializer.Deserialize<SingleMeasureConfig[]>(new JsonTextReader(readerConfig));

                if (tempConfig != null)
                {
                    ConvertToDB(temp);

					JArray measureConfig = measure.config;
                    // A config is global when it is GLOBALS with step CONT and exactly one row
                    // carries its measureId. It is a report when it is REPORTS and any row carries
                    // it. Every other config is single. The two types differ, so no config is in
                    // both groups.
                    SingleMeasureConfig[] tempConfigGlobal = tempConfig.Where(config => IsGlobal(config, temp)).ToArray();
                    SingleMeasureConfig[] tempConfigReport = tempConfig.Where(config => IsReport(config, temp)).ToArray();
                    SingleMeasureConfig[] tempConfigSingle = tempConfig.Except(tempConfigGlobal).ToArray();
                    tempConfigSingle = tempConfigSingle.Except(tempConfigReport).ToArray();

                    // s1 is shared by ref and overwritten by each call whose config is non-empty.
                    // It therefore ends as the single-category timestamp if singles exist, else
                    // the report one, else the global one.
                    DateTime s1 = DateTime.MinValue;
                    dl5.globalMeasures = GetSingleMeasuresCategorized(dl5, temp, tempConfigGlobal, ref s1, dl5.globalMeasures);

                    dl5.reportMeasures = GetSingleMeasuresCategorized(dl5, temp, tempConfigReport, ref s1, dl5.reportMeasures);

                    dl5.singleMeasures = GetSingleMeasuresCategorized(dl5, temp, tempConfigSingle, ref s1, dl5.singleMeasures);

                    dateTimeMax = dateTimeMax > s1 ? dateTimeMax : s1;
                }
            }
            return dateTimeMax;
        }
        /// <summary>
        /// When exactly one config is present, it is tagged with measure.id before merging.
        /// </summary>
        private DateTime DeserializeFFTMeasure(string json, Dl5 dl5, string jsonConfig, SoundMeasure measure, long maxMeasureTimeStamp)
        {
            ThirdOctaveMeasureValue[] values = JsonConvert.DeserializeObject<ThirdOctaveMeasureValue[]>(json);
            OctaveMeasureConfig[] config = JsonConvert.DeserializeObject<OctaveMeasureConfig[]>(jsonConfig);
            if (config != null && config.Length == 1)
                config[0].CloudMeasureId = measure.id;
            return PrepareFFTMeasure(dl5, maxMeasureTimeStamp, values, config);
        }
        /// <summary>
        /// Each conversion step works on the same array through a different interface view, so the
        /// order is local time, then normalization, then dB. The first load stores all values and
        /// the config as given. Later loads keep only values with timestamp &gt;
        /// maxMeasureTimeStamp: with max 500, incoming 400, 500, 600 appends only 600. The config
        /// is merged only when something is appended.
        /// </summary>
        private DateTime PrepareFFTMeasure(Dl5 dl5, long maxMeasureTimeStamp, ThirdOctaveMeasureValue[] temp, OctaveMeasureConfig[] tempConfig)
        {
            DateTime dateTimeMax = DateTime.MinValue;


            if (temp.Length != 0)
            {
                IMeasureValue[] values = temp;
                ConvertToLocal(values);
                IMeasureMultipleValue[] multiple = temp;
                NormalizeValues(multiple);
                multiple = temp;
                ConvertToDB(multiple);
            
                lock (lockMeasureAdd)
                if (dl5.FFTMeasures == null)
                    dl5.FFTMeasures = new FFTmeasures() { config = tempConfig, values = temp };
                else
                {
                    lock (lockMeasureAdd)
                    {
                        ThirdOctaveMeasureValue[] tempToAdd = temp.Where(v => v.timestamp > maxMeasureTimeStamp).ToArray();
                        if (tempToAdd.Length != 0)
                        {
                            ThirdOctaveMeasureValue[] tempValues = dl5.FFTMeasures.values;
                            OctaveMeasureConfig[] tempConfigFFT = dl5.FFTMeasures.config;
                            dl5.FFTMeasures.config = tempConfigFFT.Union(tempConfig, new OctaveMeasureConfigComparer()).ToArray();

                            int d1 = tempValues.Length;
                            Array.Resize<ThirdOctaveMeasureValue>(ref tempValues, tempValues.Length + tempToAdd.Length);
                            tempToAdd.CopyTo(tempValues, d1);
                            dl5.FFTMeasures.values = tempValues;
                        }
                    }
                }

                // Uses the last incoming value, including any filtered out above, or 0 when there
                // is none.
                dateTimeMax = (temp.LastOrDefault()?.timestamp ?? 0L).UnixTimeStampToDateTime("");
            }
            return dateTimeMax;
        }


        /// <summary>
        /// Keeps the rows whose data has at least one of the config's measureIds and appends them
        /// whole, with all their keys, through SetDl5SingleMeasure. Returns the updated or newly
        /// created container.
        /// </summary>
        private Singlemeasures GetSingleMeasuresCategorized(Dl5 dl5, SingleMeasureValue[] singles, SingleMeasureConfig[] config, ref DateTime lastTimestamp, Singlemeasures old)
        {
            Singlemeasures retInstantaneus = old;

            // Null or empty config leaves old and lastTimestamp untouched.
            if (config?.Length > 0)
            {
                ////sicuramente ci sono singleMeasures da salvare
                SingleMeasureValue[] singlesToSet = singles.Where(t => config.Any(tt => t.data?.ContainsKey(tt.measureId) ?? false)).ToArray();
                lastTimestamp = SetDl5SingleMeasure(singlesToSet, config, ref retInstantaneus);
            }

            return retInstantaneus;
        }

        private bool IsGlobal(SingleMeasureConfig config, SingleMeasureValue[] values) => (config.MeasurementType == "GLOBALS" && config.MeasurementStep == "CONT" && values.Where(v => v.data?.ContainsKey(config.measureId) ?? false).Count() == 1);
        /// <summary>
        /// Session-row overloads apply the same rules; these rows are dictionaries rather than
        /// value objects, so no null check on data is made.
        /// </summary>
        private bool IsGlobal(SingleMeasureConfig config, List<Dictionary<string, double?>> values) => (config.MeasurementType == "GLOBALS" && config.MeasurementStep == "CONT" && values.Where(v => v.ContainsKey(config.measureId)).Count() == 1);
        private bool IsReport(SingleMeasureConfig config, SingleMeasureValue[] values) => (config.MeasurementType == "REPORTS" && values.Any(v => v.data?.ContainsKey(config.measureId) ?? false));
        private bool IsReport(SingleMeasureConfig config, List<Dictionary<string, double?>> values) => (config.MeasurementType == "REPORTS" && values.Any(v => v.ContainsKey(config.measureId)));

        /// <summary>
        /// When measures is null, a container is created that stores temp itself as values.
        /// Otherwise temp is appended after the existing values with no timestamp de-duplication,
        /// and configs are unioned through SingleMeasureConfigComparer. Returns the last temp
        /// timestamp, or 0 converted when temp is empty.
        /// </summary>
        private DateTime SetDl5SingleMeasure(SingleMeasureValue[] temp, SingleMeasureConfig[] tempConfig, ref Singlemeasures measures)
        {
            if (tempConfig == null)
                tempConfig = new SingleMeasureConfig[0];

            lock (lockMeasureAdd)
            if (measures == null)
                measures = new Singlemeasures() { config = tempConfig, values = temp };
            else
            {
                lock (lockMeasureAdd)
                {
                    SingleMeasureConfig[] tempConfigSingle = measures.config;
                    measures.config = tempConfigSingle.Union(tempConfig, new SingleMeasureConfigComparer()).ToArray();

                    SingleMeasureValue[] tempValues = measures.values;
                    int d1 = tempValues.Length;
                    Array.Resize<SingleMeasureValue>(ref tempValues, tempValues.Length + temp.Length);
                    temp.CopyTo(tempValues, d1);
                    measures.values = tempValues;
                }
            }
            return (temp.LastOrDefault()?.timestamp ?? 0L).UnixTimeStampToDateTime("");
        }

        /// <summary>
        /// Converts each time-single-measure block of a session into Dl5 entries. The config is
        /// read into SingleMeasureConfig through a dynamic ToObject call, and empty labels are
        /// filled in. Every non-empty category receives all rows of the block. Returns the same Dl5
        /// instance it was given.
        /// </summary>
        private Dl5 SetDl5SingleMeasure(Dl5 ret, SoundSession2 session)
        {
			List<SoundTimeMeasure2> singlesTimes = session.timeSingleMeasures;

			for (int t = 0; t < singlesTimes.Count; t++)
			{
				SoundTimeMeasure2 tempTimeSingleToConvert = singlesTimes[t];

				List<SingleMeasureConfig> tempConfig = ((dynamic)tempTimeSingleToConvert.config).ToObject<List<SingleMeasureConfig>>();

				AdjustLabelSingleMeasure(tempConfig);

				List<Dictionary<string, double?>> tempValues = tempTimeSingleToConvert.values
					.Select(dict =>
					{
						// The copy drops "timestamp" so that the rows hold only measure values,
						// while the session's own dictionaries keep the key for the timestamps
						// array below.
						Dictionary<string, double?> valuesWithoutTimestamp = new Dictionary<string, double?>(dict);
						valuesWithoutTimestamp.Remove("timestamp");
						return valuesWithoutTimestamp;
					}).ToList();

				SingleMeasureConfig[] tempConfigGlobal = tempConfig.Where(config => IsGlobal(config, tempValues)).ToArray();
				SingleMeasureConfig[] tempConfigReport = tempConfig.Where(config => IsReport(config, tempValues)).ToArray();

				// Single is whatever is neither global nor report.
				SingleMeasureConfig[] tempConfigSingle = tempConfig.Except(tempConfigGlobal.Union(tempConfigReport)).ToArray();

				// Index-aligned with tempValues, since both are built from the same list in the
				// same order.
				double?[] timestamps = tempTimeSingleToConvert.values.Select(v => v.GetValueOrDefault("timestamp")).ToArray();

				if (tempConfigSingle != null && tempConfigSingle.Length != 0)
					ret.singleMeasures = SetDl5SingleMeasureStd(ret, tempConfigSingle, tempValues, timestamps, ret.singleMeasures);

				if (tempConfigGlobal != null && tempConfigGlobal.Length != 0)
					ret.globalMeasures = SetDl5GlobalMeasure(tempConfigGlobal, tempValues, timestamps, ret.globalMeasures);

				if (tempConfigReport != null && tempConfigReport.Length != 0)
					ret.reportMeasures = SetDl5SingleMeasureStd(ret, tempConfigReport, tempValues, timestamps, ret.reportMeasures);
			}

			return ret;
        }
		void AdjustLabelSingleMeasure(List<SingleMeasureConfig> tempConfig) 
		{
			foreach (SingleMeasureConfig config in tempConfig)
				config.label = SetLabelSingleOrOctaveMeasure(config);
		}
		/// <summary>
		/// Returns config.label unchanged unless it is null or empty. Otherwise parameterClass acts
		/// as a template: every "X" becomes pond, every "Y" becomes the integration letter (F, S or
		/// I) or is removed, and a suffix is added by type. For example, "LXY" with pond "A",
		/// integration "fast" and type "max" gives "LAF,mx,T", and with type "avg" gives "LAF,T".
		/// Any other type adds no suffix. ToUpper makes the matching case-insensitive.
		/// </summary>
		string SetLabelSingleOrOctaveMeasure(IMeasureConfig config) 
		{
			string label = config.label;
			if (string.IsNullOrEmpty(config.label))
			{
				label = config.parameterClass;
				label = label.Replace("X", config.pond);
				switch (config.integration.ToUpper())
				{
					case "FAST":
						label = label.Replace("Y", "F");
						break;
					case "SLOW":
						label = label.Replace("Y", "S");
						break;
					case "IMPULSE":
						label = label.Replace("Y", "I");
						break;
					default:
						label = label.Replace("Y", "");
						break;
				}
				switch (config.type.ToUpper())
				{
					case "MAX":
					case "INTMAX":
						label += ",mx,T";
						break;
					case "MIN":
					case "INTMIN":
						label += ",mn,T";
						break;
					case "AVG":
					case "INTAVG":
						label += ",T";
						break;
				}
			}
			return label;
		}
		/// <summary>
		/// Octave configs get the same label rule, one config at a time.
		/// </summary>
		void AdjustLabelOctaveMeasure(IMeasureConfig config)
		{
			config.label = SetLabelSingleOrOctaveMeasure(config);
		}
		/// <summary>
		/// Appends one row per timestamp, creating a container sized to the rows when measures is
		/// null. New rows start at d1, the old length, so they go after the existing ones. Each
		/// value goes through PascalToDb(v, 1), and nulls stay null.
		/// </summary>
		private Singlemeasures SetDl5GlobalMeasure(SingleMeasureConfig[] config, List<Dictionary<string, double?>> tempValues, double?[] timestamps, Singlemeasures measures)
        {
            int d1 = 0;

            if (measures == null)
                measures = new Singlemeasures() { config = config, values = new SingleMeasureValue[tempValues.Count] };
            else
            {
                d1 = measures.values.Length;

                SingleMeasureConfig[] tempConfigGlobal = measures.config;
                measures.config = tempConfigGlobal.Union(config, new SingleMeasureConfigComparer()).ToArray();

                SingleMeasureValue[] tempValues2 = measures.values;
                Array.Resize<SingleMeasureValue>(ref tempValues2, d1 + timestamps.Length);
                measures.values = tempValues2;
            }

            for (int t = 0; t < timestamps.Length; t++)
            {
                measures.values[d1 + t] = new SingleMeasureValue() { data = tempValues[t].ToDictionary(kvp => kvp.Key, kvp => kvp.Value.HasValue ? (double?)FunzioniMatematiche.PascalToDb(kvp.Value.Value, 1) : null), timestamp = (long)timestamps[t] };
            }
            return measures;
        }

        /// <summary>
        /// Appends like SetDl5GlobalMeasure, except that GetValueOrDefault reads a null value as 0
        /// before conversion. Afterwards dl5.maxTimestamp and minTimestamp are widened over every
        /// value in the container, not only the new ones. A minTimestamp of DateTime.MinValue
        /// counts as unset, so the first call always sets it.
        /// </summary>
        private Singlemeasures SetDl5SingleMeasureStd(Dl5 dl5, SingleMeasureConfig[] tempConfig, List<Dictionary<string, double?>> tempValues, double?[] timestamps, Singlemeasures measures)
        {
            int d1 = 0;

            if (measures == null)
                measures = new Singlemeasures() { config = tempConfig, values = new SingleMeasureValue[tempValues.Count] };
            else
            {
                d1 = measures.values.Length;
                SingleMeasureConfig[] tempConfigSingle = measures.config;
                measures.config = tempConfigSingle.Union(tempConfig, new SingleMeasureConfigComparer()).ToArray();
                SingleMeasureValue[] tempValues2 = measures.values;
                Array.Resize<SingleMeasureValue>(ref tempValues2, d1 + timestamps.Length);
                measures.values = tempValues2;
            }
            for (int t = 0; t < timestamps.Length; t++)
            {
                measures.values[d1 + t] = new SingleMeasureValue() { data = tempValues[t].ToDictionary(kvp => kvp.Key, kvp => (double?)FunzioniMatematiche.PascalToDb(kvp.Value.GetValueOrDefault(), 1)), timestamp = (long)timestamps[t] };
            }

            if (dl5.maxTimestamp < measures.values.Max(v => v.timestamp.UnixTimeStampToDateTime()))
                dl5.maxTimestamp = measures.values.Max(v => v.timestamp.UnixTimeStampToDateTime());

            if (dl5.minTimestamp == DateTime.MinValue || dl5.minTimestamp > measures.values.Min(v => v.timestamp.UnixTimeStampToDateTime()))
                dl5.minTimestamp = measures.values.Min(v => v.timestamp.UnixTimeStampToDateTime());

            return measures;
        }
    }
}
