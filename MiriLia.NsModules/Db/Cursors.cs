/*
 * Models chart cursors whose X position is stored as a boxed object and read back as a date or a
 * number, with subclasses for time, frequency and statistic-class axes. Each subclass's PositionX
 * setter decides which input types it accepts and how it converts them, and each PositionXToString
 * pair renders and parses the position in a fixed text format. The base keeps a name-keyed
 * dictionary of the Y positions, rebuilt from the observable collection whenever that collection
 * changes. The analysis type at the end groups statistic cursors with their result lists.
 */
using MiriLia.NsUtility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Sparrow;

namespace MiriLia.NsModules.Db
{
    public abstract class CursorBase 
	{
		private ObservableCollection<CursorPosition> _positionsY = new ObservableCollection<CursorPosition>();


		public int Id { get; set; }
		[JsonIgnore]
		public string UniqueId { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;

		public CursorType Type { get; set; }

		[JsonIgnore]
		public virtual object PositionX { get; set; } = null;

		public double PositionY { get; set; } = 0;

		public ObservableCollection<CursorPosition> PositionsY 
		{ 
			get => _positionsY;
            set
            {
				_positionsY = value;
				// Removing the handler before adding it keeps a collection that is assigned twice
				// from getting the handler twice.
				_positionsY.CollectionChanged -= PositionsY_CollectionChanged;
				_positionsY.CollectionChanged += PositionsY_CollectionChanged;
				// Rebuilt at once so the dictionary matches the new collection; ToDictionary
				// throws when two positions share a ParameterName.
				PositionsYDict = _positionsY.ToDictionary(x=>x.ParameterName, x=>x);
            }
        }

		private void PositionsY_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			PositionsYDict = _positionsY.ToDictionary((x) => x.ParameterName, x => x);
		}

		/// <summary>
		/// Keyed by ParameterName and replaced by the change handlers, so direct edits to it are
		/// lost on the next collection change.
		/// </summary>
		public Dictionary<string, CursorPosition> PositionsYDict { get; set; } = new Dictionary<string, CursorPosition>();
		
		public virtual bool IsDate { get; protected set; } = false;

		public virtual bool IsFrequency { get; protected set; } = false;

		public virtual bool IsFFT { get; protected set; } = false;



		[JsonIgnore]
		public DateTime PositionXDT
		{
			get
			{
				// Only date cursors yield a date; other cursors and an unset position give
				// DateTime.MinValue.
				if ((PositionX != null) && IsDate)
				{
					// A stored DateTime is returned as it is; any other value is unboxed as a
					// double and read as an OLE Automation date, so 1.5 gives 31 Dec 1899 12:00.
					return (PositionX as DateTime? == null) ? DateTime.FromOADate((double)PositionX) : (DateTime)PositionX;
				}
				return DateTime.MinValue;
			}
			set
			{
				// The boxed DateTime goes through the subclass's PositionX setter, which decides
				// whether it is kept.
				PositionX = value;
			}
		}

		/// <summary>
		/// Orders vertical cursors before horizontal ones and otherwise by Id; both arguments must
		/// be non-null because their Type is read directly.
		/// </summary>
		public static int Compare(CursorBase? x, CursorBase? y)
		{
			if (x.Type == CursorType.Vertical && y.Type == CursorType.Horizontal)
			{
				return -1;
			}
			else if (x.Type == CursorType.Horizontal && y.Type == CursorType.Vertical)
			{
				return 1;
			}
			return x.Id.CompareTo(y.Id);
			
		}

		[JsonIgnore]
		public double PositionXD
		{
			get
			{
				// The cast unboxes, so when IsDate is false the stored object must be a double.
				return (PositionX != null && !IsDate) ? (double)PositionX : 0;
			}
			set
			{
				PositionX = value;
			}
		}

		public abstract string PositionXToString { get; set; }

		protected CursorBase()
		{
		}
	}

	public class Cursor : CursorBase
	{


		public Cursor():base()
		{
			// Hooks this class's own handler to the initial collection, because the base handler
			// is attached only when PositionsY is assigned.
			this.PositionsY.CollectionChanged += PositionsY_CollectionChanged;
		} 

		private void PositionsY_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			PositionsYDict = PositionsY.ToDictionary(x => x.ParameterName, x => x);
		}

		/// <summary>
		/// Cursor With date time X
		/// </summary>
		/// <param name="isFrequency">True if cursor on Frequency, Third Octave, FFT...</param>
		public Cursor(int id, CursorType type, DateTime? positionX, double positionY, string name = "", bool isFrequency = false, bool isFFT = false)
		{
			this.PositionsY.CollectionChanged += PositionsY_CollectionChanged;
			Id = id;
			Type = type;
			if (string.IsNullOrEmpty(name))
			{
				// Without a name, a vertical cursor becomes "V" plus the Id (id 3 gives "V3") and
				// every other type becomes "H" plus the Id.
				Name = type == CursorType.Vertical ? "V" + Id : "H" + id;
			}
			else
			{
				Name = name;
			}

			PositionY = positionY;
			// A null date is stored as DateTime.MinValue, so PositionX is not null after this
			// constructor.
			PositionX = positionX ?? DateTime.MinValue;
			IsFrequency = isFrequency;
			IsFFT = isFFT;
			UniqueId = Guid.NewGuid().ToString();
		}

		[JsonIgnore]
		public override object PositionX 
		{ 
			get => base.PositionX; 
			set 
			{
				// Strings are parsed with the current culture, and a parse failure throws to the
				// caller.
				if (value is string valueS)
				{
					base.PositionX = DateTime.Parse(valueS);
				}
				// Only strings and DateTime values are stored; a double, null or any other type
				// leaves the previous position in place.
				if (value is DateTime valueD)
				{
					base.PositionX = value;
				}
			} 
		}
		public override string PositionXToString 
		{ 
			get 
			{
				// Renders day first with a comma before the milliseconds, e.g. 05/03/2021
				// 14:07:09,250; an unset position gives an empty string.
				return PositionX is not null ? ((DateTime)PositionX).ToString("dd/MM/yyyy HH:mm:ss,fff"): string.Empty;
			}
			set
			{
				try
				{
					// Both branches assign PositionX and the discard only lets the conditional
					// stand as a statement; blank text resets to DateTime.MinValue, and text that
					// does not match the exact format is logged to debug output with the position
					// left as it was.
					_ = (string.IsNullOrWhiteSpace(value))
						 ? PositionX = DateTime.MinValue
						 : PositionX = DateTime.ParseExact(value, "dd/MM/yyyy HH:mm:ss,fff", null);
				}
				catch (Exception ex) { Debug.WriteLine($"Ex:{ex.Message}"); }
			}
		}

		/// <summary>
		/// Always reports true, so PositionXDT reads the position and PositionXD returns 0.
		/// </summary>
		public override bool IsDate { get => true; protected set => base.IsDate = value; }
	}

	public class CursorFrequency : CursorBase
	{
		public CursorFrequency(int id, CursorType type, double positionX, double positionY, string name = "", bool misuraTime = false)
		{
			Id = id;
			Type = type;
			// The double is stored as given; this class's PositionX setter accepts any object.
			PositionX = positionX;
			if (string.IsNullOrEmpty(name))
			{
				Name = type == CursorType.Vertical ? "V" + Id : "H" + id;
			}
			else
			{
				Name = name;
			}
			IsDate = false;
			MisuraTime = misuraTime;
			IsFrequency = true;
			UniqueId = Guid.NewGuid().ToString();
		}

		public bool MisuraTime { get; protected set; }
		public override bool IsDate { get => false; protected set => base.IsDate = value; }
		public override object PositionX { get => base.PositionX; set => base.PositionX = value; }
		/// <summary>
		/// N1 groups thousands and keeps one decimal, so 1250 reads "1,250.0" under an English
		/// culture.
		/// </summary>
		public override string PositionXToString { get => PositionXD.ToString("N1"); set => PositionXD.ToString("N1"); }
	}

	public class CursorStatistic : CursorBase
	{
		private double _classWidth = 0.0D;
		public CursorStatistic() : base() { }
		/// <param name="classWidth">Serve quando si tratta di cursori di immissione dati al calcolo</param>
		/// <param name="isFrequency">True se il contesto è la Frequenza. Ovvero <see cref="PositionXToString"/>
		/// verrà gestito come Hz</param>
		public CursorStatistic(int id, double classWidth, CursorType type = CursorType.Vertical, bool isDate = false, bool isFrequency = false)
		{
			Id = id;
			Type = type;
			// Statistic cursors are named only by prefix and Id, e.g. id 2 vertical gives "SV2";
			// no custom name is taken.
			Name = (type == CursorType.Vertical ? "SV" : "SH") + Id;
			IsDate = isDate;
			IsFrequency = isFrequency;
			// Added to the start position when a numeric class range is rendered.
			_classWidth = classWidth;
			UniqueId = Guid.NewGuid().ToString();
		}


		[JsonIgnore]
		public override object PositionX
		{
			get => base.PositionX; 
			set
			{
				if (value is string valueS)
				{
					try
					{
						// Text is read as a date or as a number, depending on the current mode.
						base.PositionX = IsDate ? DateTime.Parse(valueS) : double.Parse(valueS);
					} 
					catch (FormatException fex)
					{
						// Text that is not a number switches the cursor to date mode for good and
						// is parsed as a date, and if that parse also fails the exception reaches
						// the caller; a failed date parse in date mode is swallowed and the
						// position is kept.
						if(!IsDate)
						{
							//forzo a Cursore temporale
							IsDate = true;
							base.PositionX = DateTime.Parse(value.ToString() ?? String.Empty);
						}
					}
					
				}
				// A double is kept only in numeric mode and a DateTime only in date mode; a
				// DateTime given in numeric mode is dropped.
				if (value is double valueD && !IsDate)
				{
					base.PositionX = value;
				}
				else if (value is DateTime valueDT && IsDate)
				{
					base.PositionX = value;
				}
				if (value is double val)
				{
                    if (IsDate)
                    {
						// In date mode a double is taken as an OLE Automation date, so 44197.0
						// becomes 1 Jan 2021.
						base.PositionX = DateTime.FromOADate(val);
					}
				}
			}
		}
		public override string PositionXToString
		{
			get
			{
				var ret = string.Empty;
				if (PositionX is not null)
				{
					// Numeric mode shows the class range from the position to the position plus
					// the class width, so 50 with width 5 reads "50.0 - 55.0"; date mode shows a
					// single timestamp, converting a stored double from an OLE Automation date.
					ret = IsDate 
						? PositionX is DateTime date 
							? date.ToString("dd/MM/yyyy HH:mm:ss,fff")
							: DateTime.FromOADate((double) PositionX).ToString("dd/MM/yyyy HH:mm:ss,fff") 
						: $"{PositionX:N1} - {(double) PositionX + _classWidth:N1}";
				}
				return ret;
			}
			set
			{
				if (!string.IsNullOrWhiteSpace(value))
				{
					string? val = value;
					// eg. 12/12/2001 12:12:00,....-12/12/2001 12:22:22,...
					if (val.IndexOf('-', 1) > 0)
					{
						val = val.Substring(0, val.IndexOf('-', 1)).Trim();
					}
					// Assigning through PositionX applies the mode rules above; text that does not
					// parse throws to the caller.
					this.PositionX = this.IsDate
						 ? DateTime.ParseExact(val, "dd/MM/yyyy HH:mm:ss,fff", null)
						 : double.Parse(val);
				}
				else
				{
					// Blank text resets the position to the zero value of the current mode.
					this.PositionX = this.IsDate ? DateTime.MinValue : 0.00;
				}
			}
		}
    }

	public class CursorStatisticHeatmap : CursorStatistic
	{
		/// <summary>
		/// Hides the base class width, which the constructor sets to 0, so only this time span
		/// shapes the text.
		/// </summary>
		private TimeSpan _classWidth = TimeSpan.Zero;
		public CursorStatisticHeatmap() : base() { }
		/// <param name="classWidth">Serve quando si tratta di cursori di immissione dati al calcolo</param>
		/// <param name="isFrequency">True se il contesto è la Frequenza. Ovvero <see cref="PositionXToString"/>
		/// verrà gestito come Hz</param>
		public CursorStatisticHeatmap(int id, TimeSpan classWidth, CursorType type = CursorType.Vertical, bool isDate = false, bool isFrequency = false) : base(id,0, type, isDate, isFrequency)
		{
			_classWidth = classWidth;
		}
		public override string PositionXToString
		{
			get
			{
				var ret = string.Empty;
				if (PositionX is not null)
				{
					// The stored position is the centre of the class; IsDate is not checked here,
					// and a value that is not a DateTime is unboxed as an OLE Automation date.
					var startPos = PositionX is DateTime date
						? date
						: DateTime.FromOADate((double)PositionX);
					// Shows the centre minus and plus half the width on two lines in general
					// format, so a centre of 10:00 with a width of one hour gives 09:30:00 above
					// 10:30:00, with date parts included.
					ret = $"{startPos.Add(-_classWidth / 2.0):G}{Environment.NewLine}{startPos.Add(_classWidth / 2.0):G}";
				}
				return ret;
			}
			set
			{
				if (!string.IsNullOrWhiteSpace(value))
				{
					string? val = value;
					// eg. 12/12/2001 12:12:00,....-12/12/2001 12:22:22,...
					if (this.IsDate && val.Contains(Environment.NewLine))
					{
						// Reverses the getter: the first line is the start, and adding half the
						// width back gives the centre.
						this.PositionX = DateTime.Parse(val.Split(Environment.NewLine)[0].Trim()).Add(_classWidth / 2.0);
						return;
					}
					// Otherwise only the text before the first '-' is parsed, using the same exact
					// date format as the base.
					if (val.Contains('-'))
					{
						val = val.Split('-')[0].Trim();
					}
					this.PositionX = this.IsDate
						 ? DateTime.ParseExact(val,"dd/MM/yyyy HH:mm:ss,fff", null)
						 : double.Parse(val);
				}
				else
				{
					this.PositionX = this.IsDate ? DateTime.MinValue : 0.00;
				}
			}
		}
	}

	public class CursorHeatMap : Cursor
	{
		public CursorHeatMap(int id, CursorType type = CursorType.Vertical)
		{
			Id = id;
			Type = type;
			Name = (type == CursorType.Vertical ? "SV" : "SH") + Id;
			UniqueId = Guid.NewGuid().ToString();
		}
		
    }

	#region ICloneable
	/// <summary>
	/// Groups the cursors of a statistic analysis with its result lists; Clone delegates to the
	/// Copy extension, so how deep the copy goes depends on that method.
	/// </summary>
	public class AnalisiStatistica : ICloneable
	{
		public object Clone()
			=> this.Copy();

		public string Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public StatisticParameters Parameters { get; set; }

		/// <summary>
		/// These three JSON-ignored ids all return Id, so they never differ from it.
		/// </summary>
		[JsonIgnore]
		public string IdDistribuzione => Id;
		[JsonIgnore]
		public string IdProbabilitàCumulativa => Id;
		[JsonIgnore]
		public string IdPercentili => Id;
		/// <summary>
		/// Starts empty, while the result lists below start null until they are assigned.
		/// </summary>
		public List<CursorStatistic> Cursors { get; set; } = new List<CursorStatistic>();
		public List<AnalisiStatisticaResult> Distribuzioni { get; set; }
		public List<AnalisiStatisticaResult> ProbabilitàCumulative { get; set; }
		public List<AnalisiStatisticaResult> CalcoloPercentilii { get; set; }

		public List<AnalisiStatisticaResult> DistribuzioniTemporali { get; set; }
		public AnalisiStatisticaResult SpectralStatistics { get; set; }


		[JsonIgnore]
		public string DocumentId { get; set; }

		public AnalisiStatistica()
		{ }
    }
	#endregion
}
