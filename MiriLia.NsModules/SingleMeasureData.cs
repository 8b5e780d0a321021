/*
 * Holds one broadband measurement record as nullable level values, each named by its measure
 * identifier, plus status, marker and overload fields. Two of the values pass through
 * Pascal2dBConverter when read or written by Newtonsoft.Json; the rest bind as plain numbers.
 */
using Newtonsoft.Json;
using NodaTime;

namespace MiriLia.NsModules
{
	public class SingleMeasureData
	{
		/// <summary>
		/// This property and LEQS_A_125 are the only ones using Pascal2dBConverter, and only under
		/// Newtonsoft.Json, since System.Text.Json ignores this attribute.
		/// </summary>
		[JsonConverter(typeof(Pascal2dBConverter))]
		public double? LFMX_A_125 { get; set; }
		
		public double? LEQ_A_500 { get; set; }

		public double? LEQ_A_500_SPECTRE { get; set; }

		public double? LSP_A_500 { get; set; }

		public double? LIP_A_500 { get; set; }

		public double? LEQS_A_500 { get; set; }

		public double? LPKMX_Z_500 {  get; set; }

		public double? LPKMX_C_500 { get; set; }

		public double? REPORT_LPK_Z_1000 { get; set; }
		public double? REPORT_LPK_C_1000 { get; set; }

		public double? REPORT_LEQ_A_1000 { get; set; }
		public double? REPORT_LEQ_C_1000 { get; set; }

		public double? REPORT_LEQI_A_1000 { get; set; }

		public double? REPORT_LSMX_A_1000 { get; set; }

		public double? LEQ_A_1000_REPORT_SPECTRE { get; set; }
		public double? LEQ_C_1000_REPORT_SPECTRE { get; set; }

		[JsonConverter(typeof(Pascal2dBConverter))]
		public double? LEQS_A_125 { get; set; }

		public double? LFP_A_500 { get; set; }

		/// <summary>
		/// marker and overload are typed object so any JSON shape can bind to them; all three
		/// fields start as empty strings rather than null.
		/// </summary>
		public string status { get; set; } = string.Empty;
		public object marker { get; set; } = string.Empty;
		public object overload { get; set; } = string.Empty;
	}
}
