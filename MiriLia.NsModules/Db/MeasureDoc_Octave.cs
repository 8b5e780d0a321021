/*
 * Defines measurement documents, chart cursors and result records that are serialized with
 * Newtonsoft.Json; members marked [JsonIgnore] are left out of the stored JSON. OctaveMeasureDoc
 * maps its spectrum fields onto the base type and integration fields of MeasureDoc. It builds its
 * ids and labels from pondering, period and band count, and trims leading empty bands from derived
 * data, changing its own bands list as it does so. The cursor classes share CursorBase, which
 * keeps X as an untyped object. Each subclass decides in its PositionX setter which value types it
 * accepts, and in PositionXToString how X is shown and parsed back. The statistics documents,
 * event values and impulsive components are mostly containers whose constructors decide which
 * lists are copied and which are kept by reference.
 */
namespace MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

[DebuggerDisplay("{Label2}")]
public class OctaveMeasureDoc : MeasureDoc
{
	/// <summary>
	/// Marker value of spectreType for averaged spectra; IsAverage, CouldBeReverberation and
	/// SetLabel all test against it.
	/// </summary>
	public const string SPECTRE_TYPE_AVG = "AVG";

	#region Campi

	public string spectreAverageType { get; set; } = string.Empty;

	public string auxiliaryPond { get; set; } = string.Empty;

	/// <summary>
	/// Centre frequencies of the spectrum columns, in the same order as the values in each spectrum
	/// row; SetEmptyBands removes entries from this list in place.
	/// </summary>
	public List<double> bands { get; set; } = new();

	/// <summary>
	/// Valori di Leq della misura
	/// </summary>
	public string additionalValueMeasureId { get; set; } = string.Empty;

	public List<IntervalloDateTime> Intervalli { get; set; } = new List<IntervalloDateTime>();

	/// <summary>
	/// in caso di aggiunta di spettri nel tempo, l'id della misura che li aggiunge
	/// </summary>
	public string MainMeasureId { get; set; } = string.Empty;

	public string SorgenteId { get; set; } = string.Empty;

	/// <summary>
	/// Backing field for Active, so documents start active.
	/// </summary>
	private bool _active = true;
	#endregion

	#region Costruttori
	public OctaveMeasureDoc() 
	{
	}

	/// <summary>
	/// Copies the fields that the MeasureDoc copy constructor does not handle. bands and Intervalli
	/// get new lists, so adding or removing entries on the copy leaves src untouched, and a null
	/// Intervalli becomes an empty list.
	/// </summary>
	public OctaveMeasureDoc(OctaveMeasureDoc src) : base(src) 
	{			
		spectreType = src.spectreType;
		spectreAverageType = src.spectreAverageType;
		spectreAverageWeight = src.spectreAverageWeight;
		auxiliaryPond = src.auxiliaryPond;
		shift = src.shift;
		bands = src.bands.ToList();
		additionalValueMeasureId = src.additionalValueMeasureId;
		IntervalloMisura = src.IntervalloMisura;
		MainMeasureId = src.MainMeasureId;
		Intervalli = src.Intervalli?.ToList() ?? new List<IntervalloDateTime>();
		UseAllTimeStamps = src.UseAllTimeStamps;
		Third = src.Third;
		SorgenteId = src.SorgenteId;
		band_step = src.band_step;
		band_start = src.band_start;
		band_number = src.band_number;
		MeasurementStep = src.MeasurementStep;
		MeasurementType = src.MeasurementType;		
		DecayType = src.DecayType;
		Active = src.Active;
	}

	/// <summary>
	/// The band count picks third-octave (more than 11 bands) or octave, and the average type and
	/// weight go into the base type and integration fields. measureId and name become the measure
	/// kind plus the period, e.g. 32 bands with period 125 give THIRD_OCTAVE_125. The bands list is
	/// kept by reference, not copied.
	/// </summary>
	public OctaveMeasureDoc(string label, string ponderation, double period, string spectreAverageType, string spectreAverageWeight, List<double> bands, string nameDoc)
	{


		var third = bands.Count > GetOctaveBands().Length;

		spectreType = type = spectreAverageType;
		spectreAverageWeight = integration = spectreAverageWeight;
		auxiliaryPond = auxiliaryPond;
		shift = shift;
		this.bands = bands;
		Third = third;

		CloudLabel = label;
		this.period = period;
		this.ponderation = ponderation;

		var measureType = third ? "THIRD_OCTAVE" : "OCTAVE";

		measureId = $"{measureType}_{period}";
		name = measureId;
		unitOfMeasure = "dB";

		// Id is the third item returned by TimeSerie.GetMeasureId, or empty when that item is
		// null.
		var result = TimeSerie.GetMeasureId(measureType, ponderation, period, nameDoc);
		Id = result.Item3 ?? "";
	}
	#endregion

	#region Property
	/// <summary>
	/// Aliases over the base type and integration fields, so spectreType and type always hold the
	/// same value, and so do spectreAverageWeight and integration.
	/// </summary>
	public string spectreType { get => type; set => type = value; }
	public string spectreAverageWeight { get => integration; set => integration = value; }
	public bool shift { get; set; }

	public TimeSpan? IntervalloMisura 
	{
		get;
		set;
	}

	public bool UseAllTimeStamps 
	{
		get; set;
	}

	public bool Third { get; set; }

	public double ValoreDiSpicco { get; set; }

	public double band_start { get; set; }
	public double band_step { get; set; }
	public int band_number { get; set; }

	/// <summary>
	/// Computed from spectreType and not stored; CouldBeReverberation is its exact complement.
	/// </summary>
	[JsonIgnore]
	public bool IsAverage => spectreType == SPECTRE_TYPE_AVG;

	[JsonIgnore]
	public bool CouldBeReverberation => spectreType != SPECTRE_TYPE_AVG;

	/// <summary>
	/// Excluded from JSON, so a loaded document has the default DecayType until it is set again.
	/// </summary>
	[JsonIgnore]
	public DecayType DecayType { get; set; }

	[JsonIgnore]
	public bool IsFFT => spectreType == SpectreType.FFT.ToString();
	#endregion

	#region Metodi
	/// <summary>
	/// Returns a new array on each call, holding the 32 nominal third-octave centre frequencies
	/// from 16 Hz to 20 kHz, so callers may modify it freely.
	/// </summary>
	public static double[] GetThirdBands()
	{
		return new[] { 16, 20, 25, 31.5, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630, 800, 1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000, 10000, 12500, 16000, 20000 };
	}

	/// <summary>
	/// Maps each band frequency to its position in GetThirdBands by exact double equality, e.g.
	/// {31.5, 63} gives {3, 6}, and a value missing from the table gives -1. When more than 32 bands
	/// are passed the loop is skipped and every index stays 0.
	/// </summary>
	public static int[] IndexOfThirOctaveBands(double[] bands) 
	{
		var indxs = new int[bands.Length];
		var thirdBands = GetThirdBands().ToList();
		if (bands.Length <= 32) 
		{
			for (var i = 0; i < bands.Length; i++) 
			{
				indxs[i] = thirdBands.IndexOf(bands[i]);
			}
		}

		return indxs;
	}

	/// <summary>
	/// Returns the 11 nominal octave centre frequencies; each of them also appears in the
	/// third-octave table, so IndexOfThirOctaveBands finds them all.
	/// </summary>
	public static double[] GetOctaveBands()
	{
		return new[] { 16, 31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };
	}


	/// <summary>
	/// Requires a non-empty MainMeasureId on this document, a case-insensitive MainMeasureId match,
	/// equal IntervalloMisura and equal UseAllTimeStamps. Then each interval of omd is compared
	/// with the interval at the same position in this document, and any pair with a differing
	/// Start or End clears the result. If either list is empty, this second check passes.
	/// </summary>
	public bool CompareSpettroMinimi(OctaveMeasureDoc omd)
	{
		var result = false;

		if (!string.IsNullOrEmpty(MainMeasureId))
		{
			result = string.Compare(omd.MainMeasureId, MainMeasureId, true) == 0 && 
				omd.IntervalloMisura == IntervalloMisura && 
				omd.UseAllTimeStamps == UseAllTimeStamps;
		}

		if (result)
		{
			foreach (var (iIntervallo, iIntervallo2) in omd.Intervalli.Zip(Intervalli))
			{
				if (iIntervallo.Start != iIntervallo2.Start || iIntervallo.End != iIntervallo2.End)
				{
					result = false;
					break;
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Passes the band text through Facility.GetKilo and appends the period in ms, separated by two
	/// spaces.
	/// </summary>
	public string GetLabel(string band)
	{
		band = Facility.GetKilo(band);
		return $"{band}  {period}ms";
	}

	/// <summary>
	/// Raises PropertyChanged on every assignment, including when the value does not change.
	/// </summary>
	public bool Active 
	{ 
		get => _active; 
		set 
		{ 
			_active = value;
			OnPropertyChanged(nameof(Active));
		}
	}

	#endregion

	#region Metodi Statici
	/// <summary>
	/// Composes L, the pondering, T for third-octave, O, then eq for LIN weighting or the
	/// weighting's first letter plus p, then ,T / ,Mx / ,Mn for AVG, MAX or MIN; any other type
	/// adds nothing. E.g. ("A", true, "LIN", "AVG") gives LATOeq,T and ("Z", false, "FAST", "MAX")
	/// gives LZOFp,Mx. averageWeight must hold at least one character unless it is LIN.
	/// </summary>
	public static string SetLabel(string pond, bool third, string averageWeight, string averageType)
	{
		var prThird = third ? "T" : "";
		var prAverageWaighted = averageWeight == "LIN" ? "eq" : $"{averageWeight[0]}p";
		var type = "";
		switch (averageType)
		{
			case SPECTRE_TYPE_AVG:
				type = ",T";
				break;
			case nameof(StatisticSpectreType.MAX):
				type = ",Mx";
				break;
			case nameof(StatisticSpectreType.MIN):
				type = ",Mn";
				break;
		}

		return $"L{pond}{prThird}O{prAverageWaighted}{type}";
	}

	/// <summary>
	/// Elimina dalla derivata le bande di frequenza in cui ho valore di spettro assente. Questo può accadere quando vengono unite insieme misure con banda di ottava e terzi di ottava ad esempio.//
	/// </summary>
	/// <param name="data">Matrice bi-dimensionale di dati di un derivata dello spettro di ottava o terzo di ottava.</param>
	/// <returns>ritorna i dati senza le bande di frequenza eliminate.</returns>
	public List<(DateTime, double?[])> SetEmptyBands(List<(DateTime, double?[])> data)
	{
		// Nothing to trim, so data is returned as given, nulls included.
		if (data == null || data.Count == 0 || bands.Count == 0)
		{
			return data;
		}

		// Null values become -20, the value that the TimeHistory overload treats as an absent
		// spectrum value.
		var th = new TimeHistory
		{
			Timestamps = data.Select(x => x.Item1).ToArray(),
			Values = data.Select(x => x.Item2.Select(y => y ?? -20).ToArray()).ToArray()
		};

		// Only when bands were removed are the rows rebuilt, through th's timestamp indexer, and
		// cast back to nullable; otherwise the original list is returned unchanged.
		if (SetEmptyBands(th))
		{
			data = th.Timestamps.Select(ts => (ts, th[ts].Select(v => (double?)v).ToArray())).ToList();
		}

		return data;
	}

	/// <summary>
	/// Elimina dalla derivata le bande di frequenza in cui ho valore di spettro assente. Questo può accadere quando vengono unite insieme misure con banda di ottava e terzi di ottava ad esempio.//
	/// </summary>
	/// <param name="th">ripetizioni di un derivata dello spettro di ottava o terzo di ottava passato per riferimento.</param>
	/// <returns>ritorna true se sono state eliminate bande di frequenza dalla derivata. false se non sono state elimnate bande di frequenza..</returns>
	public bool SetEmptyBands(TimeHistory th)
	{
		// Only a leading run of bands can be removed. Scanning stops at the first band whose
		// first-row value is not -20, and within that run a band is dropped only when every row
		// holds -20 there. E.g. with bands 16, 31.5, 63 and every row starting -20, -20, 55, the
		// first two bands go, bands becomes {63} and each row keeps only 55. The document's own
		// bands list is changed, so later calls work on the trimmed list.
		var result = false;

		if (th?.Values == null || th.Values.Length == 0 || bands.Count == 0)
		{
			return result;
		}

		// La dimensione reale degli spettri (ottava o terzi di ottava).
		var count = Math.Min(bands.Count, th.Values[0].Length);

		// Trova gli indici delle bande da eliminare.
		var removeIAtIndex = new bool[count];
		var nValuesToRemove = 0;

		for (var i = 0; i < count; i++)
		{
			if (th.Values[0][i] != -20)
			{
				break;
			}

			var state = true;
			for (var j = 1; j < th.Values.Length; j++)
			{
				if (th.Values[j][i] != -20)
				{
					state = false;
					break;
				}
			}

			if (state)
			{
				removeIAtIndex[i] = true;
				nValuesToRemove++;
			}
		}

		if (nValuesToRemove == 0)
		{
			return result;
		}

		result = true;

		// Borrisce le bande
		for (var i = count - 1; i >= 0; i--)
		{
			// Removing from the highest index down keeps the lower indexes valid while the list
			// shrinks.
			if (removeIAtIndex[i])
			{
				bands.RemoveAt(i);
			}
		}

		// Borrisce gli spettri.
		for (var i = 0; i < th.Values.Length; i++)
		{
			var src = th.Values[i];
			// Each row is replaced by a new, shorter array; k runs over count, the column span
			// shared by bands and the first row.
			var dst = new double[src.Length - nValuesToRemove];
			var j = 0;
			for (var k = 0; k < count; k++)
			{
				if (!removeIAtIndex[k])
				{
					dst[j++] = src[k];
				}
			}

			th.Values[i] = dst;
		}

		return result;
	}
	#endregion
}

/// <summary>
/// Spectrum document that also carries per-event spectra, each holding a start, an end and a matrix
/// of values.
/// </summary>
[DebuggerDisplay("{Label}")]
public class OctaveEventMeasureDoc : OctaveMeasureDoc
{
	public List<EventOctaveValue> Values { get; set; } = new();
}

public class StatisticsMeasureDoc : MeasureDoc
{
	public double[][] Classes { get; set; } = Array.Empty<double[]>();
	public List<EventOctaveValue> Values { get; set; } = new();

	public StatisticsMeasureDoc() { }

	/// <summary>
	/// Copies the MeasureDoc fields used by statistics and gives the copy a fresh Metadata instead
	/// of src's. Classes becomes a new outer array whose inner rows are the same arrays as in src.
	/// Values is not copied and starts empty.
	/// </summary>
	public StatisticsMeasureDoc(StatisticsMeasureDoc src) : base(src)
	{
		period = src.period;
		ponderation = src.ponderation;
		classe = src.classe;
		format = src.format;
		integration = src.integration;
		size = src.size;
		type = src.type;
		metadata = new Metadata();
		MeasurementType = src.MeasurementType;
		MeasurementStep = src.MeasurementStep;

		Classes = src.Classes.ToArray();
	}
}

/// <summary>
/// Same layout as StatisticsMeasureDoc, but Values holds one value matrix per timestamp instead of
/// per event.
/// </summary>
public class StatisticsTimeMeasureDoc : MeasureDoc
{
	public double[][] Classes { get; set; } = Array.Empty<double[]>();
	public List<StatisticsTimeValue> Values { get; set; } = new();

	public StatisticsTimeMeasureDoc()
	{
	}

	/// <summary>
	/// Mirrors the StatisticsMeasureDoc copy constructor: a fresh Metadata, shared inner Classes
	/// rows and empty Values.
	/// </summary>
	public StatisticsTimeMeasureDoc(StatisticsTimeMeasureDoc src) : base(src)
	{
		period = src.period;
		ponderation = src.ponderation;
		classe = src.classe;
		format = src.format;
		integration = src.integration;
		size = src.size;
		type = src.type;
		metadata = new Metadata();
		MeasurementType = src.MeasurementType;
		MeasurementStep = src.MeasurementStep;

		Classes = src.Classes.ToArray();
	}
}

// CursorPosition, Cursor*, AnalisiStatistica, EventValue..GlobalValue, GraphicLabel, ComponentiImpulsive: built from CursorPosition.cs, Cursors.cs (fuller), GlobalsMeasures.cs, Impulsivo.cs.
#if REPEATED_COPY
/// <summary>
/// Equality and hashing use ParameterName only, so two positions with the same name and different
/// values count as equal in sets and dictionaries.
/// </summary>
[DebuggerDisplay("{Label}")]
public class CursorPosition : ViewModelBase, IComparable<CursorPosition>, IEquatable<CursorPosition>
{
	/// <summary>
	/// -1 unless given; neither CompareTo uses it.
	/// </summary>
	public int SortOrder { get; set; } = -1;

	[JsonIgnore]
	public bool Visible { get; set; } = true;

	private double _parameterValue;

	private string _parameterName = string.Empty;

	public CursorPosition()
	{
	}

	public CursorPosition(string name, double value, bool visible, int sortOrder = -1)
	{
		ParameterName = name;
		ParameterValue = value;
		Visible = visible;
		SortOrder = sortOrder;
	}

	public string ParameterName
	{
		get => _parameterName;
		set 
		{
			_parameterName = value;
			OnPropertyChanged(nameof(ParameterName)); 
		}
	}

	public double ParameterValue
	{
		get => _parameterValue;
		set 
		{ 
			_parameterValue = value;
			OnPropertyChanged(nameof(ParameterValue)); 
		}
	}

	/// <summary>
	/// Getter di sola lettura
	/// </summary>
	public string Label => $"{ParameterName} - {ParameterValue:F1}";

	/// <summary>
	/// Orders by ParameterName as text; an argument that is not a CursorPosition compares as equal.
	/// </summary>
	public int CompareTo(object? obj)
	{
		var cmp = 0;

		if (obj is CursorPosition cp)
		{
			cmp = ParameterName.CompareTo(cp.ParameterName);
		}

		return cmp;
	}
	/// <summary>
	/// Parses both names as numbers and truncates the difference to int: "125" against "63.5" gives
	/// 61, while "10.2" against "10.7" gives 0 and so ranks as equal. A name that does not parse,
	/// or a null other, also gives 0, because the exception is swallowed.
	/// </summary>
	public int CompareTo(CursorPosition other)
	{
		var cmp = 0;
		try
		{
			cmp = (int)(double.Parse(ParameterName) - double.Parse(other.ParameterName));
		}
		catch (Exception)
		{
		}

		return cmp;
	}

	/// <summary>
	/// Kept consistent with Equals, which also compares ParameterName alone.
	/// </summary>
	public override int GetHashCode()
	{
		return ParameterName.GetHashCode();
	}

	public override bool Equals(object? obj)
	{
		var isEqual = false;
		if (obj is CursorPosition cp)
		{
			isEqual = Equals(cp);
		}

		return isEqual;
	}
	public bool Equals(CursorPosition? other)
	{
		if (other == null)
		{
			return false;
		}

		return ParameterName.Equals(other.ParameterName);
	}

}

/// <summary>
/// Classe base per i cursori. 
/// Un cursore è un oggetto che viene mostrato in un grafico e permette di visualizzare un valore di misura in un punto specifico del grafico.
/// </summary>
public abstract class CursorBase
{
	public int Id { get; set; }
	public CursorType Type { get; set; }
	[JsonIgnore]
	public virtual object? PositionX { get; set; }
	public double PositionY { get; set; }
	/// <summary>
	/// Assigning a collection moves the handler to the new instance, and the -= before += avoids
	/// subscribing twice when the same collection is assigned again. The previous collection keeps
	/// its subscription.
	/// </summary>
	public ObservableCollection<CursorPosition> PositionsY 
	{
		get => _positionsY;
		set
		{
			_positionsY = value;
			_positionsY.CollectionChanged -= PositionsY_CollectionChanged;
			_positionsY.CollectionChanged += PositionsY_CollectionChanged;
		}
	}

	private ObservableCollection<CursorPosition> _positionsY = new ObservableCollection<CursorPosition>();

	private void PositionsY_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
	}
	public string Name { get; set; } = string.Empty;
	public virtual bool IsDate { get; protected set; } = false;
	public virtual bool IsFrequency { get; protected set; } = false;
	public virtual bool IsFFT { get; protected set; } = false;

	/// <summary>
	/// Tipo data-ora da utilizzare quando il cursore è posto su asse temporale (IsDate == true)
	/// </summary>
	[JsonIgnore]
	public DateTime PositionXDT
	{
		// A stored DateTime is returned as is and a stored double is read as an OLE Automation
		// date; the result is DateTime.MinValue when X is null or the cursor is not on a time
		// axis.
		get { return PositionX != null && IsDate ? (PositionX is DateTime ? (DateTime)PositionX : DateTime.FromOADate((double)PositionX)) : DateTime.MinValue; }
		set { PositionX = value; }
	}

	/// <summary>
	/// Compare i tipi di cursore. Mette in cima i verticali poi ordina per Id
	/// </summary>
	public static int Compare(CursorBase x, CursorBase y)
	{
		// Suited to List.Sort as a Comparison: a vertical cursor with Id 5 sorts before a
		// horizontal one with Id 1, while two cursors of the same orientation follow Id.
		var cmp = 0;

		if (x.Type == CursorType.Vertical && y.Type == CursorType.Horizontal)
		{
			cmp = -1;
		}
		else if (x.Type == CursorType.Horizontal && y.Type == CursorType.Vertical)
		{
			cmp = 1;
		}
		else
		{
			cmp = x.Id.CompareTo(y.Id);
		}

		return cmp;
	}

	/// <summary>
	/// Tipo double da utilizzare quando il cursore è posto su ascissa tipo double (IsDate == false)
	/// </summary>
	[JsonIgnore]
	public double PositionXD
	{
		// Unboxes X as double, so only a stored double is valid here; the result is 0 when X is
		// null or the cursor is on a time axis.
		get { return PositionX != null && !IsDate ? (double)PositionX : 0; }
		set { PositionX = value; }
	}

	/// <summary>
	/// Proprietà in sola scrittura per settare il valore di X del cursore data la sua rappresentazione in stringa
	/// </summary>
	public abstract string PositionXToString { get; set; }

	/// <summary>
	/// Identificativo univoco usato da piotly
	/// </summary>
	[JsonIgnore]
	public string UniqueId { get; set; } = string.Empty;
}

/// <summary>
/// Cursore per traccia temporale
/// </summary>
public class Cursor : CursorBase
{
	/// <summary>
	/// Leaves PositionX null, so PositionXToString returns an empty string until X is set.
	/// </summary>
	public Cursor()
	{
		PositionsY.CollectionChanged += PositionsY_CollectionChanged;
	}
	
	private void PositionsY_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
	}
	/// <summary>
	/// The name defaults to V or H plus the id, a null positionX becomes DateTime.MinValue, and
	/// each such cursor gets a new UniqueId.
	/// </summary>
	public Cursor(int id, CursorType type, DateTime? positionX, double positionY, string name = "", bool isFrequency = false, bool isFFT = false)
	{

		PositionsY.CollectionChanged += PositionsY_CollectionChanged;
		Id = id;
		Type = type;
		Name = string.IsNullOrEmpty(name) ? (type == CursorType.Vertical ? "V" + Id + "" : "H" + id) : name;
		PositionY = positionY;
		PositionX = positionX ?? DateTime.MinValue;
		IsFrequency = isFrequency;
		IsFFT = isFFT;
		UniqueId = Guid.NewGuid().ToString();
	}

	[JsonIgnore]
	public override object? PositionX
	{
		get => base.PositionX;
		set
		{
			// Accepts a string, parsed with DateTime.Parse in the current culture, or a DateTime.
			// Any other value, including null or a double, is ignored and the previous X is kept.
			if (value is string valueString)
			{
				base.PositionX = DateTime.Parse(valueString);
			}

			if (value is DateTime)
			{
				base.PositionX = value;
			}
		}
	}

	/// <summary>
	/// Proprietà in scrittura/lettura per rappresentazione di X in stringa
	/// </summary>
	public override string PositionXToString
	{
		get
		{
			// Uses the same day-first pattern, with milliseconds after a comma, that the setter
			// parses, so the text round-trips.
			return PositionX == null ? string.Empty : ((DateTime)PositionX).ToString("dd/MM/yyyy HH:mm:ss,fff");
		}

		set
		{
			try
			{
				// Blank text resets X to DateTime.MinValue, while text in any other format is
				// dropped silently and X keeps its previous value.
				PositionX = string.IsNullOrWhiteSpace(value) ? DateTime.MinValue : DateTime.ParseExact(value, "dd/MM/yyyy HH:mm:ss,fff", null);
			}
			catch (Exception)
			{
			}
		}
	}

	/// <summary>
	/// Fixed at true, so PositionXDT converts X and PositionXD returns 0 for this cursor.
	/// </summary>
	public override bool IsDate
	{
		get => true; 
		protected set => base.IsDate = value;
	}
}

/// <summary>
/// Cursore per traccia in frequenza
/// </summary>
public class CursorFrequency : CursorBase
{
	/// <summary>
	/// X is a double, IsDate is forced false and IsFrequency true; the misuraTime flag is kept in
	/// MisuraTime.
	/// </summary>
	public CursorFrequency(int id, CursorType type, double positionX, double positionY, string name = "", bool misuraTime = false)
	{
		Id = id;
		Type = type;
		PositionX = positionX;
		Name = string.IsNullOrEmpty(name) ? (type == CursorType.Vertical ? "V" + Id + "" : "H" + id) : name;
		IsDate = false;
		MisuraTime = misuraTime;
		IsFrequency = true;
		UniqueId = Guid.NewGuid().ToString();
	}

	public bool MisuraTime { get; protected set; }

	public override bool IsDate
	{
		get => false;
		protected set => base.IsDate = value;
	}

	/// <summary>
	/// Stores any value as given; PositionXD expects it to be a double.
	/// </summary>
	public override object? PositionX
	{
		get => base.PositionX;

		set => base.PositionX = value;
	}

	public override string PositionXToString
	{
		// Shows X with one decimal in the current culture's number format.
		get => PositionXD.ToString("N1");
		set => PositionXD.ToString("N1");
	}
}

/// <summary>
/// Cursore calcolo statistico
/// </summary>
public class CursorStatistic : CursorBase
{
	/// <summary>
	/// Width of one statistical class, added to X to show the class range.
	/// </summary>
	private double _classWidth = 0;

	public CursorStatistic()
	{
	}
	/// <summary>
	/// The name becomes SV or SH plus the id; isDate decides whether X is parsed and shown as a
	/// time or as a number.
	/// </summary>
	public CursorStatistic(int id, double classWidth, CursorType type = CursorType.Vertical, bool isDate = false, bool isFrequency = false)
	{
		Id = id;
		Type = type;
		Name = $"{(type == CursorType.Vertical ? "SV" : "SH")}{Id}";
		IsDate = isDate;
		IsFrequency = isFrequency;
		_classWidth = classWidth;
		UniqueId = Guid.NewGuid().ToString();
	}
	[JsonIgnore]
	public override object? PositionX
	{
		get => base.PositionX;
		set
		{
			// A string is parsed according to IsDate. If a number cursor receives text that is not
			// a number, the cursor switches itself to a date cursor and parses the text as a date,
			// which throws if that also fails. Doubles are kept on number cursors and read as OLE
			// Automation dates on date cursors, DateTimes are kept only on date cursors, and other
			// values, null included, leave X unchanged.
			if (value is string valueString)
			{
				try
				{
					base.PositionX = IsDate ? DateTime.Parse(valueString) : double.Parse(valueString);
				}
				catch (FormatException)
				{
					if (IsDate == false)
					{
						IsDate = true;
						base.PositionX = DateTime.Parse(value.ToString() ?? string.Empty);
					}
				}
			}

			if (value is double && IsDate == false || (value is DateTime && IsDate == true))
			{
				base.PositionX = value;
			}

			if (value is double valueDouble && IsDate == true)
			{
				base.PositionX = DateTime.FromOADate(valueDouble);
			}
		}
	}

	/// <summary>
	/// Proprietà in scrittura/lettura per rappresentazione di X in stringa
	/// </summary>
	public override string PositionXToString
	{
		get
		{
			var result = string.Empty;
			if (PositionX != null)
			{
				// Date cursors show X as a timestamp, converting a stored double from an OLE
				// Automation date; number cursors show the class range, e.g. X 40 with width 5
				// gives 40.0 - 45.0.
				result = IsDate == true ? (PositionX is DateTime ? ((DateTime)PositionX).ToString("dd/MM/yyyy HH:mm:ss,fff") : DateTime.FromOADate((double)PositionX).ToString("dd/MM/yyyy HH:mm:ss,fff")) : $"{PositionX:N1} - {(double)PositionX + _classWidth:N1}";
			}

			return result;
		}

		set
		{
			// Keeps only the text before the first dash, so the range text 40.0 - 45.0 sets X to
			// 40; blank text sets a date cursor to DateTime.MinValue.
			if (!string.IsNullOrWhiteSpace(value))
			{
				var valueTemp = value;
				if (valueTemp.Contains('-'))
				{
					valueTemp = valueTemp.Split('-')[0].Trim();
				}

				PositionX = IsDate ? DateTime.ParseExact(valueTemp, "dd/MM/yyyy HH:mm:ss,fff", null) : double.Parse(valueTemp);
			}
			else
			{
				PositionX = IsDate ? DateTime.MinValue : 0d;
			}
		}
	}
}

public class CursorStatisticHeatmap : CursorStatistic
{
	/// <summary>
	/// Class width as a time span, separate from the numeric width of the base, which this class
	/// passes as 0.
	/// </summary>
	private TimeSpan _classWidth = TimeSpan.Zero;

	public CursorStatisticHeatmap()
	{
	}
	public CursorStatisticHeatmap(int id, TimeSpan classWidth, CursorType type = CursorType.Vertical, bool isDate = false, bool isFrequency = false) : base(id, 0, type, isDate, isFrequency)
	{
		_classWidth = classWidth;
	}
	/// <summary>
	/// Proprietà in scrittura/lettura per rappresentazione di X in stringa
	/// </summary>
	public override string PositionXToString
	{
		get
		{
			var result = string.Empty;
			if (PositionX != null)
			{
				var dateTime = PositionX is DateTime ? (DateTime)PositionX : DateTime.FromOADate((double)PositionX);
				// Shows the time class centred on X as two lines, half the width on each side:
				// with X at 12:00 and a one-hour width, the lines show 11:30 and 12:30 in general
				// date-time format.
				result = $"{dateTime.Add(-_classWidth / 2):G}{Environment.NewLine}{dateTime.Add(_classWidth / 2):G}";
			}

			return result;
		}

		set
		{
			// Parses as CursorStatistic does: the text before any dash is read as a date in the
			// comma-millisecond pattern, or as a number.
			if (!string.IsNullOrWhiteSpace(value))
			{
				var valueTemp = value;
				if (valueTemp.Contains('-'))
				{
					valueTemp = valueTemp.Split('-')[0].Trim();
				}

				PositionX = IsDate ? DateTime.ParseExact(valueTemp, "dd/MM/yyyy HH:mm:ss,fff", null) : double.Parse(valueTemp);
			}
			else
			{
				PositionX = IsDate ? DateTime.MinValue : 0;
			}
		}
	}
}

/// <summary>
/// Runs Cursor's parameterless constructor, so IsDate is true and X starts null; like statistic
/// cursors, it is named SV or SH plus the id.
/// </summary>
public class CursorHeatMap : Cursor
{
	public CursorHeatMap(int id, CursorType type = CursorType.Vertical)
	{
		Id = id;
		Type = type;
		Name = $"{(type == CursorType.Vertical ? "SV" : "SH")}{Id}";
		UniqueId = Guid.NewGuid().ToString();
	}
}

/// <summary>
/// Classe per l'analisi statistica fatta su traccie
/// </summary>
public class AnalisiStatistica : ICloneable
{
	public string? Id { get; set; }
	public string? Name { get; set; }
	public string? Description { get; set; }
	public StatisticParameters? Parameters { get; set; }
	/// <summary>
	/// The three Id aliases all return Id and are not stored.
	/// </summary>
	[JsonIgnore]
	public string? IdDistribuzione => Id;
	[JsonIgnore]
	public string? IdProbabilitàCumulativa => Id;
	[JsonIgnore]
	public string? IdPercentili => Id;
	public List<CursorStatistic> Cursors { get; set; } = new List<CursorStatistic>();
	/// <summary>
	/// Result lists start null rather than empty, so readers must check for null.
	/// </summary>
	public List<AnalisiStatisticaResult>? Distribuzioni { get; set; } = null;
	public List<AnalisiStatisticaResult>? ProbabilitàCumulative { get; set; } = null;
	public List<AnalisiStatisticaResult>? CalcoloPercentilii { get; set; } = null;
	public List<AnalisiStatisticaResult>? DistribuzioniTemporali { get; set; } = null;
	public AnalisiStatisticaResult? SpectralStatistics { get; set; } = null;
	[JsonIgnore]
	public string? DocumentId { get; set; }

	/// <summary>
	/// Delegates to the Copy extension, so how deep the clone goes depends on that method.
	/// </summary>
	public object Clone()
	{
		return this.Copy();
	}
}

public class EventValue
{
	public DateTime Start { get; set; }
	public DateTime End { get; set; }
	public double[] Values { get; set; }
}

/// <summary>
/// One event interval with a matrix of values, used by OctaveEventMeasureDoc and
/// StatisticsMeasureDoc.
/// </summary>
public class EventOctaveValue
{
	public DateTime Start { get; set; }
	public DateTime End { get; set; }
	public double[][] Values { get; set; }
}

public class StatisticsTimeValue
{
	public DateTime Timestamp { get; set; }
	/// <summary>
	/// Value matrix for one timestamp; it may be null.
	/// </summary>
	public double[][]? Values { get; set; }
}

public class GlobalValue
{
	/// <summary>
	/// Chiave generata
	/// </summary>
	public string Label { get; set; } = string.Empty;

	/// <summary>
	/// Identificatore Doc su db
	/// </summary>
	public string MeasureId { get; set; } = string.Empty;

	public double?[] Value { get; set; } = Array.Empty<double?>();

	/// <summary>
	/// Ponderazione musate
	/// </summary>
	public string Ponderation { get; set; } = string.Empty;

	/// <summary>
	/// Integrazione es SEL
	/// </summary>
	public string Integrazione { get; set; } = string.Empty;

	/// <summary>
	/// es Lmax
	/// </summary>
	public string Tipo { get; set; } = string.Empty;

	/// <summary>
	/// Classe lambda
	/// </summary>
	public string Classe { get; set; } = string.Empty;

	public int Formato { get; set; }

	public TimeSpan Durata { get; set; } = TimeSpan.Zero;

	public DateTime InitialTimestamp { get; set; }

	/// <summary>
	/// Shows only the first value, formatted in the current culture, or - when there is none or the
	/// first is null.
	/// </summary>
	public string StringValue => Value == null || Value.Length == 0 || Value[0] == null ? "-" : Value[0].ToString();

}

public class GraphicLabel
{
	public string Id { get; set; }

	public (double x, double y) Point { get; set; }
	public double Height { get; set; }
	public double Width { get; set; }

	public List<string> TextLines { get; set; }
	public string Text { get; set; }

	public override string ToString()
	{
		return Text;
	}

	/// <summary>
	/// Hashes by Id; Equals is true for the same instance, or for a GraphicLabel with the same Id.
	/// </summary>
	public override int GetHashCode()
	{
		return Id.GetHashCode();
	}

	public override bool Equals(object? obj)
	{
		var isEqual = base.Equals(obj);
		if (!isEqual)
		{
			if (obj is GraphicLabel vista)
			{
				isEqual = vista.Id == Id;
			}
		}

		return isEqual;
	}
}

public class ComponentiImpulsive
{
	public ComponentiImpulsive() { } // DbDoc

	/// <summary>
	/// impulsi, ripetizioni and scartati are kept by reference, so passing null scartati replaces
	/// the empty default with null.
	/// </summary>
	public ComponentiImpulsive(List<ImpulsoSingolo> impulsi, TimeHistory ripetizioni, ImpulsiErrorCode errorCode, List<IntervalloDateTime> maschere, List<ImpulsoPotenziale> scartati, string normativa)
	{  // Client Side.

		ImpulsiSingoli = impulsi;
		Ripetizioni = ripetizioni;
		ErrorCode = errorCode;

		// maschere is copied into a new list only when it has entries; otherwise the empty default
		// list stays.
		if (maschere?.Count > 0)
		{
			Maschere = maschere.ToList();
		}

		ImpulsiScartati = scartati;

		// MaxImpulsiOrari is built from ripetizioni only when it has entries, and stays null
		// otherwise.
		if (ripetizioni?.Count > 0)
		{
			MaxImpulsiOrari = new RipetizioneOraria(ripetizioni);
		}

		Normativa = normativa;
	}

	/// <summary>
	/// Elenco degli impulsi
	/// </summary>
	public List<ImpulsoSingolo> ImpulsiSingoli { get; set; }

	/// <summary>
	/// Ogni posizione rappresenta il numero di ripetizioni di un singolo impulso. Ripetizioni ha dettagliato un impulso per "ripetizione oraria".
	/// </summary>
	[JsonIgnore]
	public TimeHistory Ripetizioni { get; set; }

	/// <summary>
	/// Serie temporale di ripetizioni. Usata solo dalla GUI per visualizzazione
	/// </summary>
	public MeasureRef RipetizioniRef { get; set; }

	/// <summary>
	/// l'errore è all'interno
	/// </summary>
	[JsonIgnore]
	public ImpulsiErrorCode ErrorCode { get; set; }

	/// <summary>
	/// Information relative alle penalità in queestione 
	/// </summary>
	public LimitiEPenalità Penalty { get; set; }

	public int Color { get; set; }

	/// <summary>
	/// singola ripetizione più alaa secondo la normativa
	/// </summary>
	public RipetizioneOraria MaxImpulsiOrari { get; set; }

	/// <summary>
	/// The default empty list stays when a stored document has no Maschere property.
	/// </summary>
	public List<IntervalloDateTime> Maschere { get; set; } = new();

	/// <summary>
	/// Not stored, like Ripetizioni and ErrorCode, so after loading Ripetizioni is null, ErrorCode
	/// has its default value and ImpulsiScartati is empty.
	/// </summary>
	[JsonIgnore]
	public List<ImpulsoPotenziale> ImpulsiScartati { get; set; } = new();

	public string Normativa { get; set; } = string.Empty;
}
#endif
