/*
 * Collects the IndexValues of every acoustic index computed for one measurement, keyed by index,
 * together with the shared band axis and the parameters used. Per-band spectra enter through
 * AddValue, which lays them out on Bands. Single-number results and reference curves are written
 * afterwards through SetGlobalValues, which needs the entry AddValue created, so Bands must be set
 * before either call. GetGlobalIndexes and GetGlobalAdaptedIndexes pick the headline numbers for
 * one noise type. CompareTo orders whole measurements by the total of their per-band values.
 */
using MiriLia.NsUtility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriLia.NsModules
{
    //массив по бандам хранятся значения соответствуюзщего индекса 
    public class IndexesValues : IComparable<IndexesValues>
    {
        public Dictionary<IndexEnum, IndexValues> Values { get; set; } = 
            new Dictionary<IndexEnum, IndexValues>();

        /// <summary>
        /// Band axis shared by every entry. Position i in an entry's Values and Reference arrays
        /// refers to Bands[i].
        /// </summary>
        public double[] Bands { get; set; } = new double[0];

        public IndexesValues (IndexesParameters parameters) 
        {
            Parameters = parameters;
        }

        /// <summary>
        /// Each entry is rebuilt through the IndexValues copy constructor, so entries are new
        /// objects. Bands, Parameters and the per-band arrays inside entries stay shared with src.
        /// </summary>
        public IndexesValues(IndexesValues src) 
        {
            Bands = src.Bands;
            Values = src.Values.ToDictionary(k => k.Key, v => new IndexValues(v.Value));
            Parameters = src.Parameters;
        }

        public  IndexesParameters Parameters { get; set; }

        /// <summary>
        /// Returns the plain Value of a fixed set of indexes for the noise type. Missing entries
        /// report 0 instead of throwing, and Vibration or any unlisted type yields an empty
        /// dictionary. DnTw appears in both the airborne and floor sets.
        /// </summary>
        public Dictionary<IndexEnum, double> GetGlobalIndexes(NoiseType noiseType)
        {
            Dictionary<IndexEnum, double> indexGlobals = new Dictionary<IndexEnum, double>();

            switch (noiseType)
            {
                case NoiseType.GenericAcousticEnvironment:
                    indexGlobals = new Dictionary<IndexEnum, double>
                    {
                        {IndexEnum.La, Values.GetValueOrDefault(IndexEnum.La)?.Value ?? 0d}
                        ,{IndexEnum.LaC, Values.GetValueOrDefault(IndexEnum.LaC)?.Value ?? 0d}
                        ,{IndexEnum.LaCtr, Values.GetValueOrDefault(IndexEnum.LaCtr)?.Value ?? 0d}
                        ,{IndexEnum.LcCtr, Values.GetValueOrDefault(IndexEnum.LcCtr)?.Value ?? 0d}
                        ,{IndexEnum.Tr, Values.GetValueOrDefault(IndexEnum.Tr)?.Value ?? 0d}
                    };
                    break;
                case NoiseType.AirborneSound:
                    indexGlobals = new Dictionary<IndexEnum, double>
                    {
                         {IndexEnum.Ln, Values.GetValueOrDefault(IndexEnum.Ln)?.Value ?? 0d}
                        ,{IndexEnum.LnC, Values.GetValueOrDefault(IndexEnum.LnC)?.Value ?? 0d}
                        ,{IndexEnum.Tf, Values.GetValueOrDefault(IndexEnum.Tf)?.Value ?? 0d}
                        ,{IndexEnum.DnTw, Values.GetValueOrDefault(IndexEnum.DnTw)?.Value ?? 0d}
                    };
                    break;
                case NoiseType.FloorReching:
                    indexGlobals = new Dictionary<IndexEnum, double>
                    {
                         {IndexEnum.LwHf, Values.GetValueOrDefault(IndexEnum.LwHf)?.Value ?? 0d}
                        ,{IndexEnum.LwM, Values.GetValueOrDefault(IndexEnum.LwM)?.Value ?? 0d}
                        ,{IndexEnum.LwS, Values.GetValueOrDefault(IndexEnum.LwS)?.Value ?? 0d}
                        ,{IndexEnum.DnTw, Values.GetValueOrDefault(IndexEnum.DnTw)?.Value ?? 0d}
                    };
                    break;
                case NoiseType.Vibration:
                    break;
                default:
                    break;
            }
            return indexGlobals;
        }

        /// <summary>
        /// Uses the same index sets but reads adapted values: tipoAdattamento 1 picks ValueC and
        /// any other number picks ValueCtr. Tr, Tf, DnTw and all floor indexes keep their plain
        /// Value. The indexer is used, so every listed index must be present or a
        /// KeyNotFoundException is thrown.
        /// </summary>
        public Dictionary<IndexEnum, double> GetGlobalAdaptedIndexes(int tipoAdattamento, NoiseType noiseType)
        {
            Dictionary<IndexEnum, double> indexGlobals = new Dictionary<IndexEnum, double>();

            switch (noiseType)
            {
                case NoiseType.GenericAcousticEnvironment:
                    indexGlobals = new Dictionary<IndexEnum, double>
                    {
                        {IndexEnum.La, (tipoAdattamento == 1 ? Values[IndexEnum.La].ValueC : Values[IndexEnum.La].ValueCtr)}
                        ,{IndexEnum.LaC, (tipoAdattamento == 1 ? Values[IndexEnum.LaC].ValueC : Values[IndexEnum.LaC].ValueCtr)}
                        ,{IndexEnum.LaCtr, (tipoAdattamento == 1 ? Values[IndexEnum.LaCtr].ValueC : Values[IndexEnum.LaCtr].ValueCtr)}
                        ,{IndexEnum.LcCtr, (tipoAdattamento == 1 ? Values[IndexEnum.LcCtr].ValueC : Values[IndexEnum.LcCtr].ValueCtr)}
                        ,{IndexEnum.Tr, Values[IndexEnum.Tr].Value }
                    };
                    break;
                case NoiseType.AirborneSound:
                    indexGlobals = new Dictionary<IndexEnum, double>
                    {
                        {IndexEnum.Ln, (tipoAdattamento == 1 ? Values[IndexEnum.Ln].ValueC : Values[IndexEnum.Ln].ValueCtr)}
                        ,{IndexEnum.LnC, (tipoAdattamento == 1 ? Values[IndexEnum.LnC].ValueC : Values[IndexEnum.LnC].ValueCtr)}
                        ,{IndexEnum.Tf, Values[IndexEnum.Tf].Value }
                        ,{IndexEnum.DnTw, Values[IndexEnum.DnTw].Value }
                    };
                    break;
                case NoiseType.FloorReching:
                    indexGlobals = new Dictionary<IndexEnum, double>
                    {
                        {IndexEnum.LwHf, Values[IndexEnum.LwHf].Value }
                        ,{IndexEnum.LwM, Values[IndexEnum.LwM].Value }
                        ,{IndexEnum.LwS, Values[IndexEnum.LwS].Value }
                        ,{IndexEnum.DnTw, Values[IndexEnum.DnTw].Value }
                    };
                    break;
                case NoiseType.Vibration:
                    break;
                default:
                    break;
            }
            return indexGlobals;
        }

        /// <summary>
        /// Orders by the sum of all per-band values over the listed indexes. A null other yields 1.
        /// For example, totals of 120 against 100 give 1, and equal totals give 0.
        /// </summary>
        public int CompareTo(IndexesValues? other)
        {
            int cmp = 1;

            if (other != null)
            {
                // Only these indexes count; entries under any other key are ignored on both sides.
                IndexEnum[] indexes =
                        {
                        IndexEnum.La,IndexEnum.LaC,IndexEnum.Ln,IndexEnum.LnC
                        ,IndexEnum.Veq
                        ,IndexEnum.Tr,IndexEnum.LaCtr,IndexEnum.LcCtr
                        ,IndexEnum.Tf,IndexEnum.DnTw
                        ,IndexEnum.LwHf,IndexEnum.LwM,IndexEnum.LwS
                };

                // An index missing on one side contributes nothing there, and null band slots
                // count as 0 through ValuesPerBand.
                double sum = indexes.Where(index => other.Values.ContainsKey(index))
                    .Sum((IndexEnum index) =>
                    {
                        double[]? values = other.Values[index].ValuesPerBand;
                        if (values == null)
                        {
                            return 0;
                        }
                        return values.Sum();
                    });

                cmp = indexes.Where(index => Values.ContainsKey(index))
                    .Sum((IndexEnum index) =>
                    {
                        double[]? values = Values[index].ValuesPerBand;
                        if (values == null)
                        {
                            return 0;
                        }
                        return values.Sum();
                    }

                ).CompareTo(sum);
            }

            return cmp;
        }

        /// <summary>
        /// A missing index gives an empty array, never null.
        /// </summary>
        public double[] GetValue(IndexEnum index)
        {
            return Values.GetValueOrDefault(index)?.ValuesPerBand ?? new double[0];
        }

        /// <summary>
        /// Item1 is read by position: 0 Value, 1 ValueC, 2 ValueCtr, 3 ValueC_50_3150, 4
        /// ValueCtr_50_3150, 5 ValueC_50_5000, 6 ValueCtr_50_5000, 7 ValueC_100_5000, 8
        /// ValueCtr_100_5000. A non-null array is read up to position 8, so it needs nine elements.
        /// Item2 is the reference curve keyed by band. Values must already hold the index, for
        /// example through AddValue.
        /// </summary>
        public void SetGlobalValues(IndexEnum index, Dictionary<IndexEnum, (double[]?, Dictionary<double, double>, double)> indexGlobals)
        {
            // An index absent from indexGlobals yields the default tuple, with a null array and a
            // null reference. The three main values then become 0 and every Reference slot stays
            // null.
            Dictionary<double, double> reference = indexGlobals.GetValueOrDefault(index).Item2;

            // GetValue returns the boxed element, and the as cast unboxes it. A null array falls
            // back to 0.
            Values[index].Value = (indexGlobals.GetValueOrDefault(index).Item1?.GetValue(0) as double?) ?? 0;
            Values[index].ValueC = (indexGlobals.GetValueOrDefault(index).Item1?.GetValue(1) as double?) ?? 0;
            Values[index].ValueCtr = (indexGlobals.GetValueOrDefault(index).Item1?.GetValue(2) as double?) ?? 0;

            //valori opzionali
            double? temp = indexGlobals.GetValueOrDefault(index).Item1?.GetValue(3) as double?;
            // A missing or NaN optional value leaves the field as it was, so these fields stay
            // null until a real number arrives.
            if (temp != null && !double.IsNaN(temp.GetValueOrDefault()))
            {
                Values[index].ValueC_50_3150 = temp;
            }
            temp = indexGlobals.GetValueOrDefault(index).Item1?.GetValue(4) as double?;
            if (temp != null && !double.IsNaN(temp.GetValueOrDefault()))
            {
                Values[index].ValueCtr_50_3150 = temp;
            }
            temp = indexGlobals.GetValueOrDefault(index).Item1?.GetValue(5) as double?;
            if (temp != null && !double.IsNaN(temp.GetValueOrDefault()))
            {
                Values[index].ValueC_50_5000 = temp;
            }
            temp = indexGlobals.GetValueOrDefault(index).Item1?.GetValue(6) as double?;
            if (temp != null && !double.IsNaN(temp.GetValueOrDefault()))
            {
                Values[index].ValueCtr_50_5000 = temp;
            }
            temp = indexGlobals.GetValueOrDefault(index).Item1?.GetValue(7) as double?;
            if (temp != null && !double.IsNaN(temp.GetValueOrDefault()))
            {
                Values[index].ValueC_100_5000 = temp;
            }
            temp = indexGlobals.GetValueOrDefault(index).Item1?.GetValue(8) as double?;
            if (temp != null && !double.IsNaN(temp.GetValueOrDefault()))
            {
                Values[index].ValueCtr_100_5000 = temp;
            }

            Values[index].SommaSfavorevoli = indexGlobals.GetValueOrDefault(IndexEnum.La).Item3;
            // Reference is rebuilt on the current Bands and replaces any curve set earlier. Bands
            // absent from the dictionary keep null slots, which ReferencePerBand reads as 0.
            Values[index].Reference = new ValuePerBand[Bands.Length];
            for (int i = 0; i < Bands.Length; i++)
            {
                double band = Bands[i];
                if (reference != null && reference.ContainsKey(band))
                {
                    Values[index].Reference[i] = new ValuePerBand(band, reference[band]);
                }
            }
        }

        /// <summary>
        /// Creates an empty entry when the index is new. Only as many elements as both arrays share
        /// are copied. With 3 bands and 5 values the last two values are dropped, and with 5 bands
        /// and 3 values slots 3 and 4 stay null.
        /// </summary>
        public void AddValue(IndexEnum index, double[] values)
        {
            if (!Values.ContainsKey(index))
            {
                Values.Add(index, new IndexValues());
            }
            // Any earlier per-band values for this index are discarded, not merged.
            Values[index].Values = new ValuePerBand[Bands.Length];
            for (int i = 0; i < Bands.Length && i < values.Length; i++)
            {
                Values[index].Values[i] = new ValuePerBand(Bands[i], values[i]);
            }
        }
    }
}
