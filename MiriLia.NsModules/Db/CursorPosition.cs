/*
 * Holds one named numeric value that raises a property-change notification whenever its name or
 * value is set, and gives a one-decimal label for display. Equality and hashing use only the name,
 * so two positions with the same name and different values count as equal. Sorting comes in two
 * forms: the untyped comparison orders names as text, and the typed one orders them as parsed
 * numbers.
 */
using MiriLia.NsUtility;
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiriLia.NsModules.Db
{
	[DebuggerDisplay("{Label}")]
	public class CursorPosition : ViewModelBase, IComparable<CursorPosition>, IEquatable<CursorPosition>
	{
		private double _parameterValue=0;
		private string _parameterName=String.Empty;
		
		public int SortOrder { get; set; } = -1;

		/// <summary>
		/// Excluded from JSON, so a deserialized position comes back with the default of true.
		/// </summary>
		[JsonIgnore]
		public bool Visible { get; set; } = true;

		public CursorPosition()
		{

		}

		/// <summary>
		/// visible is applied to Visible.
		/// </summary>
		public CursorPosition(string name, double value, bool visible, int sortOrder = -1)
		{
			ParameterName = name;
			ParameterValue = value;
			SortOrder = sortOrder;
			Visible = visible;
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

		public string Label
		{
			get
			{
				// F1 rounds to one decimal, so name "L90" with value 42.57 gives "L90 - 42.6"; the
				// decimal separator follows the current culture.
				return $"{ParameterName} - {ParameterValue:F1}";
			}
		}

		public int CompareTo(object obj)
		{
			var ret = 0;
			if (obj is CursorPosition pos)
			{
				// Uses the string's culture-sensitive comparison, so "10" sorts before "9"; an
				// argument that is not a position leaves 0.
				ret = ParameterName.CompareTo(pos.ParameterName);
			}
			return ret;
		}

		/// <summary>
		/// Compares names parsed as numbers.
		/// A name that does not parse, or a null other, yields 0.
		/// </summary>
		public int CompareTo(CursorPosition? other)
		{
			var ret = 0;
			try
			{
				ret = double.Parse(ParameterName).CompareTo(double.Parse(other.ParameterName));
			}
			catch (Exception)
			{
			}
			return ret;
		}

		public override int GetHashCode()
		{
			return ParameterName.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			bool ret = false;
			if (obj is CursorPosition pos)
			{
				ret = Equals(pos);
			}
			return ret;
		}

		public bool Equals(CursorPosition other)
		{
			if (other is null)
			{ 
				return false;
			}
			return ParameterName.Equals(other.ParameterName);
		}
	}
}
