/*
 * Describes a statistics element whose tags use the prefix "STATISTICA_" and hold percentile
 * values. Its available tags are reduced to their numeric indices.
 */
using MiriLia.NsModules.Legacy;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace MiriLia.NsModules.Db;

public class ReportStatistica : ReportElement, IReportComponent
{
    [JsonIgnore]
    public override string Prefix { get; protected set; } = "STATISTICA_";
    public string Name { get; set; } = string.Empty;
    public string Didascalia => this.Name;

    public ReportStatistica() : base(null) { }
    public ReportStatistica(ReportElement? root) : base(root)
    {}

    /// <summary>
    /// The values are keyed by percentile and kept sorted in ascending order of that key.
    /// </summary>
    public SortedDictionary<int, double> Percentili { get; set; } = new SortedDictionary<int, double> ();


    /// <summary>
    /// Each tag that GetIndexFromField parses with the prefix "[[STATISTICA_" is replaced by its
    /// index as a string. Tags that return a negative index stay unchanged. Duplicates are then
    /// removed, and a selection that was cleared is put back.
    /// </summary>
    public override void SetTagsDisponibili(List<string> fields)
    {
        var curSelection = this.TagSelezionato;
        base.SetTagsDisponibili(fields);
        for (int i = 0; i < TagsDisponibili.Count; i++)
        {
            var key = ReportTemplate.GetIndexFromField(TagsDisponibili[i], "[[" + Prefix);
            if (key >= 0)
                TagsDisponibili[i] = key.ToString();
        }
        TagsDisponibili = new ObservableCollection<string>(TagsDisponibili.Distinct());
        if (!string.IsNullOrEmpty(curSelection) && string.IsNullOrEmpty(TagSelezionato))
            TagSelezionato = curSelection;
    }

    [JsonIgnore]
    public string ArgumentSyntax => this.Prefix + "<key>";
}
