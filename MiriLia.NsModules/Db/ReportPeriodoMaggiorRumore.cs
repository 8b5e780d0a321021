/*
 * Describes a ReportExcelTable with the prefix "MAXNOISE_PERIOD_", whose tags are written as the
 * prefix plus a key.
 */
using MiriLia.NsModules.Model;
using MiriLia.NsUtility;
using Newtonsoft.Json;
using Raven.Client.Exceptions;
using Raven.Client.Util;

namespace MiriLia.NsModules.Db
{
    public class ReportPeriodoMaggiorRumore : ReportExcelTable
    {
        /// <summary>
        /// Unlike Prefix and ArgumentSyntax, this list has no JsonIgnore, so it is serialized with
        /// the element.
        /// </summary>
        public List<TimeHistoryPerFasciaEGiorno> Leqs { get; set; }

        [JsonIgnore]
        public override string Prefix { get; protected set; } = "MAXNOISE_PERIOD_";
        [JsonIgnore]
        public override string ArgumentSyntax => this.Prefix + "<key>";

        public ReportPeriodoMaggiorRumore()
        {

        }
    }
}
