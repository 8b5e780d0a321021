/*
 * Describes a report table, a ReportExcelTable whose tags use the prefix "LDEN_", with a list of
 * date intervals that is left out of JSON.
 */
using MiriLia.NsModules.Model;
using MiriLia.NsUtility;
using Newtonsoft.Json;
using Raven.Client.Exceptions;
using Raven.Client.Exceptions.Documents;
using Raven.Client.Exceptions.Documents.Compilation;
using Raven.Client.Util;

namespace MiriLia.NsModules.Db
{
    public class ReportLden : ReportExcelTable
    {
        [JsonIgnore]
        public List<IntervalloDateTime> IntervalloSuddiviso { get; set; }
        [JsonIgnore]
        public override string Prefix { get; protected set; } = "LDEN_";
    }
}
