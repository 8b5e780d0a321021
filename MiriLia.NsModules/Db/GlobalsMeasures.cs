/*
 * Plain data carriers for measurement results: value arrays bounded by a start and end time,
 * jagged value matrices with the same bounds, timestamped jagged matrices, and a labelled global
 * value with its ponderation, integration, type, class and duration text.
 */
using MiriLia.NsUtility;
using Newtonsoft.Json;
using System;
using System.Runtime.Intrinsics.X86;
using static Raven.Client.Constants.Indexing;

namespace MiriLia.NsModules.Db
{
    public class EventValue 
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public double[] Values { get; set; }
    }

    public class EventOctaveValue
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }
        public double[][] Values { get; set; }
    }

    public class StatisticsTimeValue
    {
        public DateTime Timestamp { get; set; }
        public double[][] Values { get; set; }
    }

    public class GlobalValue
	{
		public string Label { get; set; } = string.Empty;
		public string MeasureId { get; set; } = string.Empty;
		public int Formato { get; set; }

		public DateTime InitialTimestamp { get; set; }
		public double?[] Value { get; set; } = Array.Empty<double?>();

		/// <summary>
		/// Shows only the first element, formatted by double's ToString under the current culture;
		/// a null array, an empty array or a null first element gives "-".
		/// </summary>
		public string StringValue => Value?.Length > 0 && Value[0] is not null ? Value[0].ToString() : "-";

        public string Ponderation { get; set; } = string.Empty;
		public string Integrazione { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string Classe { get; set; } = string.Empty;
		public TimeSpan Durata { get; set; } = TimeSpan.Zero;
	}
}
