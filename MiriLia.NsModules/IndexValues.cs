/*
 * Carries one acoustic index: its per-band values with shifted and unshifted reference curves, the
 * single number with its C and Ctr adaptation terms, an optional plot image, and a pass, fail or
 * doubt verdict against a limit. The full constructor lines the input curves up to a given band
 * list, then sets the verdict through SetCompliance. Limit, Compliance and the per-band views are
 * excluded from both JSON serializers. A deserialized object therefore has no verdict until
 * SetCompliance is called with a limit.
 */
namespace MiriLia.NsModules;

using MiriLia.NsUtility;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

public class IndexValues : BaseLogged
{
    #region Class construct

    public IndexValues()
    {
    }

    /// <summary>
    /// Copies identity, single numbers, limit and verdict. The three band arrays are the same
    /// instances as in src, so changing a slot changes both objects.
    /// </summary>
    public IndexValues(IndexValues src)
    {
        Id = src.Id;
        Name = src.Name;
        Description = src.Description;
        Value = src.Value;
        ValueC = src.ValueC;
        ValueC_50_3150 = src.ValueC_50_3150;
        ValueC_50_5000 = src.ValueC_50_5000;
        ValueC_100_5000 = src.ValueC_100_5000;
        ValueCtr = src.ValueCtr;
        ValueCtr_50_3150 = src.ValueCtr_50_3150;
        ValueCtr_50_5000 = src.ValueCtr_50_5000;
        ValueCtr_100_5000 = src.ValueCtr_100_5000;
        Values = src.Values;
        ShiftedReference = src.ShiftedReference;
        Reference = src.Reference;
        Limit = src.Limit;
        Compliance = src.Compliance;
    }

    /// <summary>
    /// A band gets a value only if values holds that exact band. It gets a shifted-reference point
    /// only if it also has a value, and a reference point only if the shifted point exists and the
    /// chosen dictionary has the band. Impact indexes take referenceImpact and all others take
    /// referenceAirborne; unmatched slots stay null.
    /// </summary>
    public IndexValues(IndexEnum id, Dictionary<IndexEnum, string> description, double value, double valueC, double? valueC_50_3150, double? valueC_50_5000, double? valueC_100_5000, double valueCtr, double? valueCtr_50_3150, double? valueCtr_50_5000, double? valueCtr_100_5000, double[] bands, ValuePerBand[] values, ValuePerBand[] shiftedReference,
        Dictionary<double, double> referenceAirborne, Dictionary<double, double> referenceImpact, double? limit,
        double totalUntowardDeviation) : this()
    {
        var reference = id.ToNoiseType() == NoiseType.Impact ? referenceImpact : referenceAirborne;

        Id = id;
        Name = id.ToDescription();
        // Falls back to the index name when no description is given.
        Description = description.GetValueOrDefault(id, Name);
        Value = value;
        ValueC = valueC;
        ValueC_50_3150 = valueC_50_3150;
        ValueC_50_5000 = valueC_50_5000;
        ValueC_100_5000 = valueC_100_5000;
        TotalUntowardDeviation = totalUntowardDeviation;
        ValueCtr = valueCtr;
        ValueCtr_50_3150 = valueCtr_50_3150;
        ValueCtr_50_5000 = valueCtr_50_5000;
        ValueCtr_100_5000 = valueCtr_100_5000;
        Values = new ValuePerBand[bands.Length];
        ShiftedReference = new ValuePerBand[bands.Length];
        Reference = new ValuePerBand[bands.Length];
        for (int i = 0; i < bands.Length; i++)
        {
            var band = bands[i];
            var bandValue = values.FirstOrDefault(v => v.Band == band);
            if (bandValue is not null)
            {
                Values[i] = new ValuePerBand(bands[i], bandValue.Value);
                var shiftedReferenceBand = shiftedReference?.FirstOrDefault(v => v.Band == band);
                if (shiftedReferenceBand is not null)
                {
                    ShiftedReference[i] = new ValuePerBand(band, shiftedReferenceBand.Value);
                    if (reference.ContainsKey(band))
                    {
                        Reference[i] = new ValuePerBand(bands[i], reference[bands[i]]);
                    }
                }
            }
        }
        SetCompliance(limit);
    }

    #endregion

    public IndexEnum Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ValuePerBand[] Values { get; set; } = [];
    public double Value { get; set; }
    public double TotalUntowardDeviation { get; set; }
    public double ValueC { get; set; }
    public double? ValueC_50_3150 { get; set; }
    public double? ValueC_50_5000 { get; set; }
    public double? ValueC_100_5000 { get; set; }
    public double ValueCtr { get; set; }
    public double? ValueCtr_50_3150 { get; set; }
    public double? ValueCtr_50_5000 { get; set; }
    public double? ValueCtr_100_5000 { get; set; }
    public double SommaSfavorevoli { get; set; }
    /// <summary>
    /// Null slots read as 0, so the length always matches Values.
    /// </summary>
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public double[] ValuesPerBand => Values.Select(v => v?.Value ?? 0).ToArray();
    public ValuePerBand[] ShiftedReference { get; set; } = [];

    public ValuePerBand[] Reference { get; set; } = [];

    [Newtonsoft.Json.JsonIgnore, JsonIgnore]
    public double[] ReferencePerBand => Reference.Select(v => v?.Value ?? 0).ToArray();
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Base64 text of an image, decoded by GetBitmap.
    /// </summary>
    public string PlotBase64 { get; set; } = string.Empty;
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public double? Limit { get; set; }
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public PassFailEnum? Compliance { get; set; } = null;

    /// <summary>
    /// Returns null for an empty string. Bad Base64 or image data is logged and also yields null.
    /// </summary>
    public Bitmap? GetBitmap()
    {
        Bitmap? result = null;

        try
        {
            if (!string.IsNullOrEmpty(PlotBase64))
            {
                MemoryStream ms = new(Convert.FromBase64String(PlotBase64));
                result = new Bitmap(ms);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex);
        }

        return result;
    }

    /// <summary>
    /// A null argument keeps the stored Limit; with no limit at all, the verdict is left unchanged.
    /// Above Limit + 1, impact fails and other types pass. Below Limit it is the reverse, and from
    /// Limit to Limit + 1 inclusive it is Doubt. Example with Limit 50: 51.5 passes an airborne
    /// index, 50.5 is Doubt, and 49 fails it. A NaN Value also ends in Doubt.
    /// </summary>
    public void SetCompliance(double? limit = null)
    {
        if (limit is not null)
        {
            Limit = limit;
        }

        if (Limit is not null)
        {
            NoiseType noiseType = Id.ToNoiseType();
            if (Value > Limit + 1 & Limit is not null)
            {
                Compliance = noiseType == NoiseType.Impact ? PassFailEnum.Fail : PassFailEnum.Pass;
            }
            else if (Value < Limit & Limit is not null)
            {
                Compliance = noiseType == NoiseType.Impact ? PassFailEnum.Pass : PassFailEnum.Fail;
            }
            else
            {
                Compliance = PassFailEnum.Doubt;
            }
        }
    }
}
