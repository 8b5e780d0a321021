/*
 * Contract for a report component. It has a name, an inclusion flag, a selected tag, a root
 * ReportElement and nested argument lists. ArgumentSyntax, TagsDisponibili and Prefix carry
 * JsonIgnore, so Newtonsoft does not persist them. After loading they hold only what the
 * implementing type sets up, for example through SetTagsDisponibili.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MiriLia.NsModules.Db
{
    public interface IReportComponent
    {
        string Name { get; set; }
        bool Included { get; set; }
        [JsonIgnore]
        string ArgumentSyntax { get; }
        [JsonIgnore]
        ObservableCollection<string> TagsDisponibili { get; set; }
        string TagSelezionato { get; set; }
        void SetTagsDisponibili(List<string> fields);
        string Didascalia { get; }
        ReportElement Root { get; set; }
        [JsonIgnore]
        string Prefix { get; }
        string GetTagSelezionato(string tag);
        List<List<string>> Arguments { get; set; }
    }
}
