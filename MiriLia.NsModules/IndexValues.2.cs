/*
 * Holds one acoustic index result: its single-number value with C and Ctr adaptation terms, its
 * per-band spectrum with shifted and unshifted reference curves, an encoded plot image, and a
 * pass, fail or doubt verdict against a limit. The full constructor lays the caller's per-band
 * lists onto a given band array by matching band values. It picks the impact or airborne reference
 * by the index's noise type, then calls SetCompliance, so the verdict reflects the limit given at
 * build time. SetCompliance can be called again to rejudge, and GetBitmap turns PlotBase64 back
 * into an image.
 */
using MiriLia.NsUtility;
using Newtonsoft.Json;
using System.Drawing;

namespace MiriLia.NsModules;

public class IndexValues: BaseLogged
{ 
    public IndexValues() { }

    /// <summary>
    /// Arrays are assigned rather than cloned, so the copy and its source share the same
    /// ValuePerBand arrays and elements.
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
    /// Slot i of Values, ShiftedReference and Reference always refers to bands[i]. The values list
    /// must not be null, while shiftedReference and both reference dictionaries may be.
    /// </summary>
    public IndexValues(IndexEnum id, Dictionary<IndexEnum, string> description,
        double value, double valueC, double? valueC_50_3150, double? valueC_50_5000, double? valueC_100_5000, 
        double valueCtr, double? valueCtr_50_3150, double? valueCtr_50_5000, double? valueCtr_100_5000, 
        double[] bands, ValuePerBand[] values, ValuePerBand[] shiftedReference, 
        Dictionary<double, double>? referenceAirborne, Dictionary<double, double>? referenceImpact, double? limit, double totalUntowardDeviation)
    {
        // Floor impact indexes are compared with the impact reference, and every other noise type
        // with the airborne one.
        Dictionary<double, double>? reference = (id.ToNoiseType() == NoiseType.FloorReching ? referenceImpact : referenceAirborne);

        Id = id;
        Name = id.ToDescription();
        // Falls back to the enum description when the caller supplies no text for this index.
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
        // A band missing from values leaves all three slots null. A band with no shifted-reference
        // entry leaves ShiftedReference and Reference null, so Reference is filled only where the
        // band has a measured value, a shifted value and a reference key. For example, with bands
        // {100, 125} and values only at 125, slot 0 stays null in all three arrays.
        for (int i = 0; i < bands.Length; i++)
        {
            double band = bands[i];
            // Bands are matched by exact double equality, so 125 and 125.0001 would not pair up.
            ValuePerBand? band_value = values.FirstOrDefault(v => v.Band == band);

            if (band_value != null)
            {
                Values[i] = new ValuePerBand(bands[i], band_value.Value);
                ValuePerBand? shiftedReferenceBand = shiftedReference?.FirstOrDefault(v => v.Band == band);
                if (shiftedReferenceBand != null)
                {
					ShiftedReference[i] = new ValuePerBand(band, shiftedReferenceBand.Value);
                    
                    // Comparing with true treats a null reference dictionary the same as a missing
                    // key.
                    if (reference?.ContainsKey(band) == true)
                    {
                        Reference[i] = new ValuePerBand(bands[i], reference[bands[i]]);
                    }
                }
            }
        }
        SetCompliance(limit);
    }
    public IndexEnum Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ValuePerBand[] Values { get; set; } = new ValuePerBand[0];
    public ValuePerBand[] ShiftedReference { get; set; } = new ValuePerBand[0];
    public ValuePerBand[] Reference { get; set; } = new ValuePerBand[0];
    public string Description { get; set; } = string.Empty;
    public double Value { get; set; } = 0;
    public double TotalUntowardDeviation
    {
        get; set;
    }

	public double ValueC { get; set; } = 0;
    public double? ValueC_50_3150 { get; set; }
    public double? ValueC_50_5000 { get; set; }
    public double? ValueC_100_5000 { get; set; }

    public double ValueCtr { get; set; } = 0;
    public double? ValueCtr_50_3150 { get; set; }
    public double? ValueCtr_50_5000 { get; set; }
    public double? ValueCtr_100_5000 { get; set; }

    public string PlotBase64 { get; set; } = string.Empty;

    public double SommaSfavorevoli
    {
        get; set;
    }

    [JsonIgnore] // non necessario per il report
    public double[] ValuesPerBand
    {
        get
        {
            // Null slots become 0, so callers get a dense array of the same length as Values.
            return Values.Select(v => v?.Value ?? 0).ToArray();
        }
    }

    [JsonIgnore] // non necessario per il report
    public double[] ReferencePerBand
    {
        get
        {
            return Reference.Select(v => v?.Value ?? 0).ToArray();
        }
    }



    [JsonIgnore] // non necessario per il report
    public double? Limit { get; set; }

    [JsonIgnore] // non necessario per il report
    public PassFailEnum? Compliance { get; set; }

    /// <summary>
    /// Returns null when PlotBase64 is empty or decoding fails. A failure is logged, not thrown.
    /// </summary>
    public Bitmap? GetBitmap()
    {
        Bitmap? plot = null;

        try
        {
            if (!String.IsNullOrEmpty(PlotBase64))
            {
                using (MemoryStream? ms = new MemoryStream(Convert.FromBase64String(PlotBase64)))
                {
                    using (Bitmap decoded = new Bitmap(ms))
                    {
                        // Copying into a fresh Bitmap detaches the image from the memory stream,
                        // which GDI+ otherwise needs kept open for the bitmap's lifetime. This
                        // lets both the stream and the temporary bitmap be disposed.
                        plot = new Bitmap(decoded);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            log.Error(ex);
        }

        return plot;
    }
    public void SetCompliance(double? limit = null)
    {
        // A null argument keeps the limit already stored, so calling with no argument rejudges the
        // current Value.
        if (limit != null)
        {
            Limit = limit;
        }

        if (Limit != null)
        {
            NoiseType noiseType = Id.ToNoiseType();

			// For example, with Limit 50, a Value of 51.5 is above 51 and gives Pass for
			// airborne-type indexes but Fail for floor impact ones. A Value of 49 gives the
			// reverse.
			if (Value > (Limit + 1) &&
              Limit != null)
            {
                Compliance = noiseType == NoiseType.FloorReching ? PassFailEnum.Fail : PassFailEnum.Pass;
                return;
            } 
            
            if (Value < Limit &&
                Limit != null) 
            {
				Compliance = noiseType == NoiseType.FloorReching ? PassFailEnum.Pass : PassFailEnum.Fail;
				return;
            }

            // Any Value from Limit to Limit + 1 inclusive, such as 50.6 against 50, ends here.
            // When no limit is stored at all, Compliance is left unchanged.
            Compliance = PassFailEnum.Doubt;
        }
    }
}
