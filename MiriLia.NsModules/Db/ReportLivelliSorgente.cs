/*
 * Holds the levels of one report source and converts them between a live form and a form that can
 * be saved. Livelli is ignored by JSON, while LivelliType is stored, with each value paired with
 * its runtime Type. SetLivelliType fills the stored form from Livelli. SetLivelli rebuilds Livelli
 * from the stored form and resolves FasciaOraria from the names saved on the element.
 */
using MiriLia.NsModules.Legacy;
using MiriLia.NsModules.Model;
using MiriLia.NsUtility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MiriLia.NsModules.Db;

public class ReportLivelliSorgente : ReportElement, IReportComponent
{
    [JsonIgnore]
    public override string Prefix { get; protected set; } = "SORGENTE_";
    public string Name { get; set; } = string.Empty;
    public string Didascalia => this.Name;
    public string ParameterName { get; set; } = string.Empty;
    [JsonIgnore]
    public Dictionary<string, object> Livelli = new();
    /// <summary>
    /// This is the copy of Livelli that gets serialized. The recorded Type lets SetLivelli parse
    /// each value back to double, int, DateTime or TimeSpan after it is loaded.
    /// </summary>
    public Dictionary<string, (object Item1, Type Item2)> LivelliType = new Dictionary<string, (object Item1, Type Item2)>();
    public ReportLivelliSorgente() : this(null) { }

    public ReportLivelliSorgente(ReportElement? root) : base(root)
    {
        // There is one argument group, listing every level field a tag can ask for.
        Arguments = new() { new() { "Caption", "Leq", "Sel", "LeqSpalmato", "Max", "TimeMax", "Min", "TimeMin", "periodoriferimento", "periodoriferimentoname", "srcend", "srcstart", "Durata", "Ripetizioni", "NumCampioni" } };
    }


    [JsonIgnore]
    public override List<List<string>> Arguments { get; set; } = new();

    public string SorgenteName { get; set; } = string.Empty;
    public string FasciaOrariaName { get; set; } = string.Empty;
    public string NormativaName { get; set; } = string.Empty;

    [JsonIgnore]
    public NsUtility.FasciaOraria? FasciaOraria { get; set; } = null;

    /// <summary>
    /// Keeps the current selection so it can be put back if TagSelezionato is empty after the base
    /// call. Each tag is mapped to its key, and Distinct then merges tags that share a key into one
    /// entry.
    /// </summary>
    public override void SetTagsDisponibili(List<string> fields)
    {
        var curSelection = this.TagSelezionato;
        base.SetTagsDisponibili(fields);
        for (int i = 0; i < TagsDisponibili.Count; i++)
        {
            TagsDisponibili[i] = LegacySorgenteLivelli.GetKeyFromTag(TagsDisponibili[i]);
        }
        TagsDisponibili = new ObservableCollection<string>(TagsDisponibili.Distinct());
        if (!string.IsNullOrEmpty(curSelection) && string.IsNullOrEmpty(TagSelezionato))
            TagSelezionato = curSelection;
    }


    /// <summary>
    /// Values that are null are skipped, so they are missing from the stored form and from any
    /// Livelli that is rebuilt from it.
    /// </summary>
    public void SetLivelliType()
    {
        LivelliType.Clear();
        foreach (var key in Livelli)
        {
            if (key.Value != null)
            {
                LivelliType.Add(key.Key, new(key.Value, key.Value.GetType()));
            }
        }
    }

    public override string ToString()
    {
        return $"{SorgenteName} {Didascalia}";
    }


    /// <summary>
    /// Each stored value is turned into a string and parsed according to its recorded Type. For
    /// example, a stored double 65.2 with Item2 double becomes double.Parse("65.2"). A DateTime is
    /// also converted to UTC. Types not listed are passed through as the stored object.
    /// </summary>
    public void SetLivelli(List<Normativa> normative)
    {
        Livelli.Clear();
        SetFasciaOraria(normative);
        foreach (var key in LivelliType)
        {
            var value = key.Value.Item1;

            if (key.Value.Item2 == typeof(double))
            {
                value = double.Parse(key.Value.Item1.ToString() ?? "0");
            }
            if (key.Value.Item2 == typeof(int))
            {
                value = int.Parse(key.Value.Item1.ToString() ?? "0");
            }
            if (key.Value.Item2 == typeof(DateTime))
            {
                value = DateTime.Parse(key.Value.Item1.ToString() ?? "0").ToUniversalTime();
            }
            if(key.Value.Item2 == typeof(TimeSpan))
            {
                value = TimeSpan.Parse(key.Value.Item1.ToString() ?? "0");
            }
            Livelli.Add(key.Key, value);
        }
    }

    /// <summary>
    /// The lookup runs only when both names are set and the list has items; otherwise FasciaOraria
    /// keeps its previous value. If no normativa or band matches, it becomes null.
    /// </summary>
    private void SetFasciaOraria(List<Normativa> normative)
    {
        if (!string.IsNullOrEmpty(FasciaOrariaName) && !string.IsNullOrEmpty(NormativaName) && normative?.Count > 0)
            FasciaOraria = normative.FirstOrDefault(n => n.Name == NormativaName)?.FasceOrarie?.FirstOrDefault(f => f.Name == FasciaOrariaName);
    }
    [JsonIgnore]
    public string ArgumentSyntax => this.Prefix + "<key>_<nomeparametro>?_[Leq|Max|TimeMax|Min|TimeMin|Ripetizioni|Durata|Sel|LeqSpalmato|NumCampioni|srcstart|srcend|periodoriferimento|periodoriferimentoname";
}
