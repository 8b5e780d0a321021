/*
 * Turns measure configurations into display labels and appends batches of logged readings to a
 * Singlemeasures series, converting each reading with FunzioniMatematiche.PascalToDb. In
 * SetDl5SingleMeasureStd, batch rows whose readings are all null are recorded and passed to
 * ManageHoles. The Dl5 object's minTimestamp and maxTimestamp are then widened to cover the
 * series. ManageHoles rebuilds each such row in place from its nearest non-hole neighbours, found
 * by GetPrevValidTimestampIndex and GetNextValidTimestampIndex, and spaces its timestamp by the
 * configured period, or removes the row when no usable timestamp results. An overload applies the
 * same scheme to Octavemeasures, whose readings are per-key lists merged element by element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiriLia.NsUtility;

namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
        /// <summary>
        /// Rewrites the label of every config in the list in place; configs that already carry a
        /// non-empty label keep it, because SetLabelSingleOrOctaveMeasure returns it unchanged.
        /// </summary>
        private void AdjustLabelSingleMeasure(List<SingleMeasureConfig> tempConfig)
        {
            foreach (var singleMeasureConfig in tempConfig)
            {
                singleMeasureConfig.label = SetLabelSingleOrOctaveMeasure(singleMeasureConfig);
            }
        }

        /// <summary>
        /// Returns the existing label when it is non-empty and an empty string for a null config.
        /// Otherwise it builds one from parameterClass, puts pond in place of each X and an
        /// integration letter in place of each Y, then adds a suffix for the type. Example:
        /// parameterClass "LXY", pond "A", integration "fast", type "max" gives "LAF,mx,T".
        /// </summary>
        private string SetLabelSingleOrOctaveMeasure(IMeasureConfig? config)
        {
            var label = config?.label ?? string.Empty;
            if (config != null && string.IsNullOrEmpty(config.label))
            {
                label = config.parameterClass;
                // The Y replacement runs after this one, so any Y that pond brings in is replaced
                // as well.
                label = label.Replace("X", config.pond);
                // Matching ignores case because the value is upper-cased first; an integration
                // outside the three cases removes the Y placeholders entirely.
                switch (config.integration.ToUpper())
                {
                    case "FAST": label = label.Replace("Y", "F"); break;
                    case "SLOW": label = label.Replace("Y", "S"); break;
                    case "IMPULSE": label = label.Replace("Y", "I"); break;
                    default: label = label.Replace("Y", ""); break;
                }
                // A type outside the three pairs adds no suffix, leaving the label as built so
                // far.
                switch (config.type.ToUpper())
                {
                    case "MAX" or "INTMAX": label += ",mx,T"; break;
                    case "MIN" or "INTMIN": label += ",mn,T"; break;
                    case "AVG" or "INTAVG": label += ",T"; break;
                }
            }
            return label;
        }

        /// <summary>
        /// Single-config counterpart of AdjustLabelSingleMeasure; a null config is left untouched.
        /// </summary>
        private void AdjustLabelOctaveMeasure(IMeasureConfig? config)
        {
            if (config != null)
            {
                config.label = SetLabelSingleOrOctaveMeasure(config);
            }
        }

        /// <summary>
        /// Appends one batch to a series, or starts a new series when measures is null. Null
        /// readings stay null here and no hole repair is done. The loop reads tempValues[i] for
        /// every timestamp, so tempValues must hold at least timestamps.Length entries, and the
        /// cast to long throws InvalidOperationException for a null timestamp.
        /// </summary>
        private Singlemeasures SetDl5GlobalMeasure(SingleMeasureConfig[] config, List<Dictionary<string, double?>> tempValues, double?[] timestamps, Singlemeasures? measures)
        {
            int measuresArrayLength = 0;
            if (measures == null)
            {
                measures = new()
                {
                    config = config,
                    values = new SingleMeasureValue[tempValues.Count]
                };
            }
            else
            {
                measuresArrayLength = measures.values.Length;
                // Union with SingleMeasureConfigComparer keeps the existing configs first and adds
                // only those the comparer sees as new, so repeated batches do not duplicate
                // configs.
                measures.config = [.. measures.config.Union(config, new SingleMeasureConfigComparer())];
                var values = measures.values;
                // Growing by timestamps.Length keeps old rows at their indices, and the new rows
                // go at measuresArrayLength + i. Example: 100 stored rows and a 20-row batch give
                // a 120-slot array filled from index 100.
                Array.Resize(ref values, measuresArrayLength + timestamps.Length);
                measures.values = values;
            }

            for (int i = 0; i < timestamps.Length; i++)
            {
                measures.values[measuresArrayLength + i] = new SingleMeasureValue
                {
                    data = tempValues[i].ToDictionary(kvp => kvp.Key, kvp => (kvp.Value == null) ? (double?)null : FunzioniMatematiche.PascalToDb((double)kvp.Value, 1)),
                    timestamp = (long)timestamps[i]
                };
            }

            return measures;
        }

        /// <summary>
        /// Uses the same appending scheme as SetDl5GlobalMeasure, then repairs hole rows and widens
        /// dl5's time range to cover the result.
        /// </summary>
        private Singlemeasures SetDl5SingleMeasureStd(Dl5 dl5, SingleMeasureConfig[] tempConfig, List<Dictionary<string, double?>> tempValues, double?[] timestamps, Singlemeasures? measures)
        {
            int measuresArrayLength = 0;
            if (measures == null)
            {
                measures = new()
                {
                    config = tempConfig,
                    values = new SingleMeasureValue[tempValues.Count]
                };
            }
            else
            {
                measuresArrayLength = measures.values.Length;
                measures.config = [.. measures.config.Union(tempConfig, new SingleMeasureConfigComparer())];
                var values = measures.values;
                Array.Resize(ref values, measuresArrayLength + timestamps.Length);
                measures.values = values;
            }

            var timestampsWithAllValuesNull = new List<int>();
            var timestampsWithSomeValuesNull = new List<int>();

            for (int i = 0; i < timestamps.Length; i++)
            {
                // A row counts as a hole only when every reading in it is null; these indices are
                // what ManageHoles repairs.
                if (tempValues[i].All(v => v.Value == null)) timestampsWithAllValuesNull.Add(measuresArrayLength + i);
                if (tempValues[i].Any(v => v.Value == null)) timestampsWithSomeValuesNull.Add(i);
                // Null readings stay null under their key, so a hole row still carries every key.
                // ManageHoles fills only keys already present in the hole's dictionary, and it
                // either replaces each of these nulls or removes the row.
                measures.values[measuresArrayLength + i] = new SingleMeasureValue
                {
                    data = tempValues[i].ToDictionary(kvp => kvp.Key, kvp => (kvp.Value == null) ? (double?)null : FunzioniMatematiche.PascalToDb((double)kvp.Value, 1)),
                    timestamp = (long)timestamps[i]
                };
            }

            //gestione holes
            ManageHoles(measures, timestampsWithAllValuesNull);

            // Runs after ManageHoles, so repaired timestamps count and removed rows do not.
            if (dl5.maxTimestamp < measures.values.Max(v => v.timestamp.UnixTimeStampToDateTime()))
            {
                dl5.maxTimestamp = measures.values.Max(v => v.timestamp.UnixTimeStampToDateTime());
            }
            // DateTime.MinValue marks an unset minimum, so the first batch always sets it;
            // afterwards it only moves earlier.
            if (dl5.minTimestamp == DateTime.MinValue || dl5.minTimestamp > measures.values.Min(v => v.timestamp.UnixTimeStampToDateTime()))
            {
                dl5.minTimestamp = measures.values.Min(v => v.timestamp.UnixTimeStampToDateTime());
            }

            return measures;
        }

        /// <summary>
        /// Repairs hole rows in place from their nearest non-hole neighbours. period comes from the
        /// first config only and is added in milliseconds. A hole k rows after its previous valid
        /// row gets that row's time plus k × period. Example: previous valid row 3 at time T, hole
        /// 5, period 1000 gives T + 2000 ms.
        /// </summary>
        private void ManageHoles(Singlemeasures measures, List<int> holes)
        {
            double period = -1;
            if (measures.config.Length != 0)
            {
                period = measures.config[0].period;
            }
            // A missing config or a negative period aborts the whole repair with an exception; a
            // period of 0 passes.
            if (period < 0)
            {
                throw new Exception("Error on holes management: period not defined");
            }
            // The limit is 90% of all rows: with 10 rows, 9 holes throw and 8 pass. An empty
            // series also throws here, since 0 >= 0.
            if (holes.Count >= measures.values.Length * 0.9) //se almeno il 90% dei timestamp sono holes
            {
                throw new Exception("Error on holes management: too many values are holes");
            }
            // Holes are visited in list order, which SetDl5SingleMeasureStd builds in ascending
            // order.
            var removedHoles = new List<int>();
            foreach (var hole in holes)
            {
                // Neighbour searches skip other holes, so with holes at rows 4 and 5 both look
                // back to row 3 and forward to row 6.
                int nextValidTimestampIndex = GetNextValidTimestampIndex(holes, hole + 1, measures.values.Length);
                int prevValidTimestampIndex = GetPrevValidTimestampIndex(holes, hole - 1);
                var nextTimeStamp = DateTime.MinValue;
                if (nextValidTimestampIndex != -1)
                {
                    nextTimeStamp = measures.values[nextValidTimestampIndex].timestamp.UnixTimeStampToDateTime();
                }
                var prevTimeStamp = DateTime.MinValue;
                if (prevValidTimestampIndex != -1)
                {
                    prevTimeStamp = measures.values[prevValidTimestampIndex].timestamp.UnixTimeStampToDateTime();
                }
                var prevData = (prevValidTimestampIndex == -1) ? [] : measures.values[prevValidTimestampIndex].data;
                // An empty dictionary stands in for a missing neighbour, so the per-key lookups
                // below yield null instead of throwing.
                var nextData = (hole == measures.values.Length - 1 || nextValidTimestampIndex == -1) ? [] : measures.values[nextValidTimestampIndex].data;
                DateTime newTimeStamp = DateTime.MinValue;
                // With no earlier valid row, the time is counted back from the next valid one.
                // Example: hole 0, next valid row 2 at time T, period 1000 gives T − 2000 ms.
                if (hole == 0 || prevTimeStamp == DateTime.MinValue)
                {
                    newTimeStamp = nextTimeStamp.AddMilliseconds(-(nextValidTimestampIndex - hole) * period);
                }
                else
                {
                    newTimeStamp = prevTimeStamp.AddMilliseconds(period * (hole - prevValidTimestampIndex));
                    // If another row already has the computed timestamp, the hole gets no time and
                    // is removed below, so this branch does not create a duplicate timestamp.
                    if (measures.values.Select((v, index) => new { v, index }).Any(item => item.v.timestamp == newTimeStamp.DateTimeToUnixTimeStamp() && item.index != hole))
                    {
                        newTimeStamp = DateTime.MinValue;
                    }
                }
                if (newTimeStamp != DateTime.MinValue && 0 <= hole && hole < measures.values.Length)
                {
                    measures.values[hole].data ??= new();
                    measures.values[hole].timestamp = newTimeStamp.DateTimeToUnixTimeStamp();
                    // Keys are copied with ToList because the loop removes and re-adds entries,
                    // which would break a live enumeration of Keys. Keys found only in a neighbour
                    // are not added.
                    foreach (var key in measures.values[hole].data.Keys.ToList())
                    {
                        var prevValue = (prevData?.ContainsKey(key) == true) ? prevData[key] : null;
                        var nextValue = (nextData?.ContainsKey(key) == true) ? nextData[key] : null;
                        if (measures.values[hole].data.ContainsKey(key))
                        {
                            measures.values[hole].data.Remove(key);
                        }
                        // Two neighbours give their plain mean of the already converted values,
                        // e.g. 60.0 and 62.0 give 61.0. One neighbour is copied as is, and with
                        // none the key becomes null.
                        if (prevValue.HasValue && nextValue.HasValue)
                        {
                            measures.values[hole].data.Add(key, (prevValue + nextValue) / 2);
                        }
                        else if (prevValue.HasValue)
                        {
                            measures.values[hole].data.Add(key, prevValue);
                        }
                        else if (nextValue.HasValue)
                        {
                            measures.values[hole].data.Add(key, nextValue);
                        }
                        else
                        {
                            measures.values[hole].data.Add(key, null);
                        }
                    }
                }
                else
                {
                    // A hole with no usable timestamp is marked here and dropped after the loop by
                    // building a new array without that index, so the series becomes one row shorter.
                    removedHoles.Add(hole);
                }
            }
            measures.values = measures.values.Where((v, index) => !removedHoles.Contains(index)).ToArray();
        }

        /// <summary>
        /// Scans from start up to end − 1 for the first index not in holes. It returns -1 when
        /// start ≥ end or every index in range is a hole. Each holes.Contains call is a linear
        /// search.
        /// </summary>
        private int GetNextValidTimestampIndex(List<int> holes, int start, int end)
        {
            int nextValidTimestampIndex = -1;
            for (int j = start; j < end; j++)
            {
                if (!holes.Contains(j))
                {
                    nextValidTimestampIndex = j;
                    break;
                }
            }
            return nextValidTimestampIndex;
        }

        /// <summary>
        /// Scans downward from end to 0 and returns -1 when end is negative, as for a hole at row
        /// 0, or when every index down to 0 is a hole.
        /// </summary>
        private int GetPrevValidTimestampIndex(List<int> holes, int end)
        {
            int prevValidTimestampIndex = -1;
            for (int j = end; j >= 0; j--)
            {
                if (!holes.Contains(j))
                {
                    prevValidTimestampIndex = j;
                    break;
                }
            }
            return prevValidTimestampIndex;
        }

        /// <summary>
        /// Octave counterpart of the Singlemeasures overload: it uses the same period check,
        /// threshold, neighbour search and timestamp rule, but each key holds a list of values.
        /// </summary>
        private void ManageHoles(Octavemeasures measures, List<int> holes)
        {
            double period = -1;
            if (measures.config.Length != 0)
            {
                period = measures.config[0].period;
            }
            if (period < 0)
            {
                throw new Exception("Error on holes management: period not defined");
            }
            if (holes.Count >= measures.values.Length * 0.9)
            {
                throw new Exception("Error on holes management: too many values are holes");
            }
            var removedHoles = new List<int>();
            foreach (var hole in holes)
            {
                int nextValidTimestampIndex = GetNextValidTimestampIndex(holes, hole + 1, measures.values.Length);
                int prevValidTimestampIndex = GetPrevValidTimestampIndex(holes, hole - 1);
                var nextTimeStamp = DateTime.MinValue;
                if (nextValidTimestampIndex != -1)
                {
                    nextTimeStamp = measures.values[nextValidTimestampIndex].timestamp.UnixTimeStampToDateTime();
                }
                var prevTimeStamp = DateTime.MinValue;
                if (prevValidTimestampIndex != -1)
                {
                    prevTimeStamp = measures.values[prevValidTimestampIndex].timestamp.UnixTimeStampToDateTime();
                }
                var prevData = (prevValidTimestampIndex == -1) ? [] : measures.values[prevValidTimestampIndex].data;
                var nextData = (hole == measures.values.Length - 1 || nextValidTimestampIndex == -1) ? [] : measures.values[nextValidTimestampIndex].data;
                DateTime newTimeStamp = DateTime.MinValue;
                if (hole == 0 || prevTimeStamp == DateTime.MinValue)
                {
                    newTimeStamp = nextTimeStamp.AddMilliseconds(-(nextValidTimestampIndex - hole) * period);
                }
                else
                {
                    newTimeStamp = prevTimeStamp.AddMilliseconds(period * (hole - prevValidTimestampIndex));
                    if (measures.values.Select((v, index) => new { v, index }).Any(item => item.v.timestamp == newTimeStamp.DateTimeToUnixTimeStamp() && item.index != hole))
                    {
                        newTimeStamp = DateTime.MinValue;
                    }
                }
                if (newTimeStamp != DateTime.MinValue && 0 <= hole && hole < measures.values.Length)
                {
                    measures.values[hole].data ??= new();
                    measures.values[hole].timestamp = newTimeStamp.DateTimeToUnixTimeStamp();
                    foreach (var key in measures.values[hole].data.Keys.ToList())
                    {
                        var prevValues = (prevData?.ContainsKey(key) == true) ? prevData[key] : null;
                        var nextValues = (nextData?.ContainsKey(key) == true) ? nextData[key] : null;
                        // A key's list is rebuilt only when both neighbours have a list for it.
                        // Otherwise the hole keeps whatever list it already had for that key, even
                        // when one neighbour exists.
                        if (prevValues != null && nextValues != null)
                        {
                            if (measures.values[hole].data.ContainsKey(key))
                            {
                                measures.values[hole].data.Remove(key);
                            }
                            measures.values[hole].data.Add(key, new List<double?>());
                            // Values are merged position by position over the previous neighbour's
                            // length, reading the next list at the same positions. Example: [60,
                            // null] and [62, 58] give [61, 58].
                            for (int i = 0; i < prevValues.Count; i++)
                            {
                                if (prevValues[i].HasValue && nextValues[i].HasValue)
                                {
                                    measures.values[hole].data[key].Add((prevValues[i] + nextValues[i]) / 2);
                                }
                                else if (prevValues[i].HasValue)
                                {
                                    measures.values[hole].data[key].Add(prevValues[i]);
                                }
                                else if (nextValues[i].HasValue)
                                {
                                    measures.values[hole].data[key].Add(nextValues[i]);
                                }
                                else
                                {
                                    measures.values[hole].data[key].Add(null);
                                }
                            }
                        }
                    }
                }
                else
                {
                    removedHoles.Add(hole);
                }
            }
            measures.values = measures.values.Where((v, index) => !removedHoles.Contains(index)).ToArray();
        }
    }
}
