/*
 * Keeps, per acoustic index, the per-band and single-number results of one measurement, all
 * aligned to a shared array of band frequencies. Callers set Bands first. AddValue then fills each
 * index's per-band array, and SetGlobalValues adds its single numbers, adaptation terms and
 * reference curve. Both methods size their arrays from Bands, so arrays built earlier keep the old
 * length and band order if Bands changes later. GetGlobalIndexes and GetGlobalAdaptedIndexes pick
 * the indexes belonging to one noise type, and CompareTo ranks whole result sets by their summed
 * band values.
 */
namespace MiriLia.NsModules;

using MiriLia.NsUtility;
using MiriLia.NsModules.Db;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The parameters passed in are only stored in Parameters and handed on by the copy constructor.
/// </summary>
public class IndexesValues(IndexesParameters parameters) : IComparable<IndexesValues>
{
    /// <summary>
    /// Each IndexValues is cloned through its own copy constructor, so scalar edits stay separate,
    /// but Bands is the same array instance as in the source, so editing its elements affects both
    /// objects.
    /// </summary>
    public IndexesValues(IndexesValues src) : this(src.Parameters)
    {
        Bands = src.Bands;
        Values = src.Values.ToDictionary(k => k.Key, v => new IndexValues(v.Value));
    }

    #region Property
    /// <summary>
    /// Entries appear through AddValue. SetGlobalValues and GetGlobalAdaptedIndexes read entries by
    /// indexer and throw KeyNotFoundException when one is absent.
    /// </summary>
    public Dictionary<IndexEnum, IndexValues> Values { get; set; } = new();
    /// <summary>
    /// Band frequencies in the order every per-band array follows. AddValue and SetGlobalValues
    /// size their arrays from its length, so it must be set before them.
    /// </summary>
    public double[] Bands { get; set; } = [];
    #endregion

    public IndexesParameters Parameters { get; set; } = parameters;

    /// <summary>
    /// Reads each index's single-number Value. An index without an entry reports 0 instead of
    /// failing, so a zero can mean missing or measured zero. Example: with only Ld stored as 52,
    /// Airborne yields Ld 52 and the other four as 0.
    /// </summary>
    public Dictionary<IndexEnum, double> GetGlobalIndexes(NoiseType noiseType) =>
            noiseType switch
            {
                NoiseType.Airborne => new Dictionary<IndexEnum, double>()
                {
                    { IndexEnum.Ld,   Values.GetValueOrDefault(IndexEnum.Ld)?.Value ?? 0},
                    { IndexEnum.Lden, Values.GetValueOrDefault(IndexEnum.Lden)?.Value ?? 0},
                    { IndexEnum.LAS95A, Values.GetValueOrDefault(IndexEnum.LAS95A)?.Value ?? 0},
                    { IndexEnum.LAleqA, Values.GetValueOrDefault(IndexEnum.LAleqA)?.Value ?? 0},
                    { IndexEnum.LAS95AF, Values.GetValueOrDefault(IndexEnum.LAS95AF)?.Value ?? 0},
                },
                NoiseType.Impact => new Dictionary<IndexEnum, double>()
                {
                    { IndexEnum.LRid, Values.GetValueOrDefault(IndexEnum.LRid)?.Value ?? 0},
                    { IndexEnum.LRin, Values.GetValueOrDefault(IndexEnum.LRin)?.Value ?? 0},
                    { IndexEnum.LnT60, Values.GetValueOrDefault(IndexEnum.LnT60)?.Value ?? 0},
                    { IndexEnum.LnAW, Values.GetValueOrDefault(IndexEnum.LnAW)?.Value ?? 0}
                },
                NoiseType.Facade => new Dictionary<IndexEnum, double>()
                {
                    { IndexEnum.Ln, Values.GetValueOrDefault(IndexEnum.Ln)?.Value ?? 0},
                    { IndexEnum.LnPP, Values.GetValueOrDefault(IndexEnum.LnPP)?.Value ?? 0},
                    { IndexEnum.LnPA, Values.GetValueOrDefault(IndexEnum.LnPA)?.Value ?? 0},
                    { IndexEnum.LnAW, Values.GetValueOrDefault(IndexEnum.LnAW)?.Value ?? 0}
                },

                NoiseType.None or _ => new Dictionary<IndexEnum, double>(),
            };    

    /// <summary>
    /// tipoAdattamento 1 selects ValueC and any other number selects ValueCtr, but only for Ld,
    /// Lden, LAS95A, LAleqA, Ln and LnPP; the rest always give Value. Unlike GetGlobalIndexes,
    /// every listed index must already be stored, or the indexer throws.
    /// </summary>
    public Dictionary<IndexEnum, double> GetGlobalAdaptedIndexes(int tipoAdattamento, NoiseType noiseType) =>
        noiseType switch
        {
            NoiseType.Airborne => new Dictionary<IndexEnum, double>()
            {
                { IndexEnum.Ld,   tipoAdattamento == 1 ? Values[IndexEnum.Ld].ValueC : Values[IndexEnum.Ld].ValueCtr},
                { IndexEnum.Lden, tipoAdattamento == 1 ? Values[IndexEnum.Lden].ValueC : Values[IndexEnum.Lden].ValueCtr},
                { IndexEnum.LAS95A, tipoAdattamento == 1 ? Values[IndexEnum.LAS95A].ValueC : Values[IndexEnum.LAS95A].ValueCtr},
                { IndexEnum.LAleqA, tipoAdattamento == 1 ? Values[IndexEnum.LAleqA].ValueC : Values[IndexEnum.LAleqA].ValueCtr},
                { IndexEnum.LAS95AF, Values[IndexEnum.LAS95AF].Value},
            },
            NoiseType.Impact => new Dictionary<IndexEnum, double>()
            {
                { IndexEnum.LRid , Values[IndexEnum.LRid].Value},
                { IndexEnum.LRin , Values[IndexEnum.LRin].Value},
                { IndexEnum.LnT60, Values[IndexEnum.LnT60].Value},
                { IndexEnum.LnAW , Values[IndexEnum.LnAW].Value}
            },
            NoiseType.Facade => new Dictionary<IndexEnum, double>()
            {
                { IndexEnum.Ln , tipoAdattamento == 1 ? Values[IndexEnum.Ln].ValueC : Values[IndexEnum.Ln].ValueCtr},
                { IndexEnum.LnPP , tipoAdattamento == 1 ? Values[IndexEnum.LnPP].ValueC : Values[IndexEnum.LnPP].ValueCtr},
                { IndexEnum.LnPA , Values[IndexEnum.LnPA].Value},
                { IndexEnum.LnAW , Values[IndexEnum.LnAW].Value}
            },

            NoiseType.None or _ => new Dictionary<IndexEnum, double>(),
        };

    /// <summary>
    /// Ranks by the sum of all band values over the listed indexes. Missing indexes and null band
    /// slots add 0, and a null other yields 1. Example: this holds Ld bands 50 and 52 (sum 102) and
    /// other holds Ln bands 40 and 45 (sum 85), so the result is 1.
    /// </summary>
    public int CompareTo(IndexesValues other)
    {
        int result = 1;

        if (other is not null)
        {
            IndexEnum[] indexes = [
                IndexEnum.Ld,
                IndexEnum.Lden,
                IndexEnum.Ln,
                IndexEnum.LnPP,
                IndexEnum.LValue,
                IndexEnum.LAS95A,
                IndexEnum.LAS95AF,
                IndexEnum.LAleqA,
                IndexEnum.LRid,
                IndexEnum.LRin,
                IndexEnum.LnAW,
                IndexEnum.LnT60,
                IndexEnum.LnPA
            ];


            //ordinamento in base alle bande di ottava
            var otherSum = indexes.Where(index => other.Values.ContainsKey(index)).Sum(index => other.Values[index].ValuesPerBand?.Sum() ?? 0);
            var thisSum = indexes.Where(index => Values.ContainsKey(index)).Sum(index => Values[index].ValuesPerBand?.Sum() ?? 0);
            result = thisSum.CompareTo(otherSum);
        }

        return result;
    }

    /// <summary>
    /// Returns an empty array for a missing index, and null band slots read as 0.
    /// </summary>
    public double[] GetValue(IndexEnum index) => Values.GetValueOrDefault(index)?.ValuesPerBand ?? [];    
    
    /// <summary>
    /// Does nothing when the tuple for index has no reference dictionary. That is also the case
    /// when index is absent, because the default tuple holds nulls. Otherwise the entry for index
    /// must already exist. The array is read by position: 0 to 2 give Value, ValueC and ValueCtr,
    /// and 3 to 8 give the six band-range terms.
    /// </summary>
    public void SetGlobalValues(IndexEnum index, Dictionary<IndexEnum, (double[] Values, Dictionary<double, double>, double)> indexGlobals)
    {
        var reference = indexGlobals.GetValueOrDefault(index).Item2;

        if (reference is not null)
        {
            // NaN, infinities or a missing array become 0 here, whereas the ranged terms below
            // become null.
            Values[index].Value = FiniteOrZero(indexGlobals.GetValueOrDefault(index).Values?.GetValue(0) as double?);
            Values[index].ValueC = FiniteOrZero(indexGlobals.GetValueOrDefault(index).Values?.GetValue(1) as double?);
            Values[index].ValueCtr = FiniteOrZero(indexGlobals.GetValueOrDefault(index).Values?.GetValue(2) as double?);
            var values = indexGlobals.GetValueOrDefault(index).Values;
            Values[index].ValueC_50_3150 = FiniteOrNull(values?.GetValue(3) as double?);
            Values[index].ValueCtr_50_3150 = FiniteOrNull(values?.GetValue(4) as double?);
            Values[index].ValueC_50_5000 = FiniteOrNull(values?.GetValue(5) as double?);
            Values[index].ValueCtr_50_5000 = FiniteOrNull(values?.GetValue(6) as double?);
            Values[index].ValueC_100_5000 = FiniteOrNull(values?.GetValue(7) as double?);
            Values[index].ValueCtr_100_5000 = FiniteOrNull(values?.GetValue(8) as double?);
            Values[index].SommaSfavorevoli = indexGlobals.GetValueOrDefault(index).Item3;
            // A band with no key in the reference dictionary leaves a null slot. Keys match by
            // exact double equality, so 125 and 125.0001 differ.
            Values[index].Reference = new ValuePerBand[Bands.Length];
            for (int i = 0; i < Bands.Length; i++)
            {
                var band = Bands[i];
                if (reference.ContainsKey(band))
                {
                    Values[index].Reference[i] = new ValuePerBand(band, reference[band]);
                }
            }
        }
    }

    private static double? FiniteOrNull(double? value) => value.HasValue && double.IsFinite(value.Value) ? value : null;

    private static double FiniteOrZero(double? value) => value.HasValue && double.IsFinite(value.Value) ? value.Value : 0;

    /// <summary>
    /// Replaces any earlier band array for index. Copying stops at the shorter length: with Bands
    /// 125, 250, 500 and values 40, 42, the third slot stays null, and extra values are dropped.
    /// </summary>
    public void AddValue(IndexEnum index, double[] values)
    {
        if (!Values.ContainsKey(index)) { Values.Add(index, new()); }

        Values[index].Values = new ValuePerBand[Bands.Length];
        for (int i = 0; i < Bands.Length && i < values.Length; i++)
        {
            Values[index].Values[i] = new ValuePerBand(Bands[i], values[i]);
        }
    }
}
