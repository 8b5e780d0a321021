/*
 * Data model for a measurement report: a Report holds per-source sections, each with lists of
 * charts, tables, environmental levels and other elements, plus a ReportConfig of client, operator
 * and ambient settings. Element classes derive from ReportElement, which gives each one a
 * generated Id, an optional Root, an inclusion flag and a template-tag picker. SetTagsDisponibili
 * filters a template's field list by the element's Prefix, and GetTagSelezionato turns a field
 * into the value shown for selection; some subclasses override both to show numeric indexes
 * instead of whole field names. Members marked JsonIgnore, such as bitmaps, Excel bytes and the
 * resolved Sorgente, are not written by Newtonsoft.
 */
using MiriLia.NsModules.Legacy;
using MiriLia.NsUtility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MiriLia.NsModules.Db
{
    public class Report
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string FullName { get; set; } = String.Empty;
        public DateTime CreationTime { get; set; }
        public DateTime LastModifiedTime { get; set; }
        public List<ReportSorgente> ReportSorgenti { get; set; } = new List<ReportSorgente>();
        /// <summary>
        /// Excluded from Newtonsoft JSON, so it is empty again after a report is deserialized.
        /// </summary>
        [JsonIgnore]
        public List<ReportSorgente> ReportSorgenti2 { get; set; } = new List<ReportSorgente>();
        public ReportConfig Config { get; set; } = new ReportConfig();

        /// <summary>
        /// Example: project "P1" and Name "Giorno" give "P1 - Giorno".
        /// </summary>
        public void SetFullName(string projectName)
        {
            FullName = projectName + " - " + Name;
        }
    }

    public class ReportSorgente
    {
        [JsonIgnore]
        public Sorgente? Sorgente { get; set; }
        /// <summary>
        /// Falls back from the resolved source's name to SorgenteId, then to an empty string; after
        /// deserialization only SorgenteId survives, because Sorgente is ignored.
        /// </summary>
        public string Name 
        {
            get
            {
                return Sorgente?.Name ?? SorgenteId ?? String.Empty;
            }
        }
        public string? SorgenteId { get; set; }
        public List<string> Note { get; set; } = new List<string>();
        public List<ReportGrafico> Grafici { get; set; } = new List<ReportGrafico>();
        public List<ReportTabella> Tabelle { get; set; } = new List<ReportTabella>();
        public List<ReportLivelloAmbientale> LivelliAmbientali { get; set; } = new List<ReportLivelloAmbientale>();
        public List<ReportLAeqTR> LAeqTR { get; set; } = new List<ReportLAeqTR>();
        public List<ReportPeriodoMaggiorRumore> PeriodiMaggiorRumore { get; set; } = new List<ReportPeriodoMaggiorRumore>();
        public List<ReportLden> Lden { get; set; } = new List<ReportLden>();
        public List<ReportStatistica> Statistiche { get; set; } = new List<ReportStatistica>();
        public List<ReportLivelliSorgente> LivelliSorgente { get; set; } = new List<ReportLivelliSorgente>();

    }
    public class ReportConfig
    {
        public string? Cliente { get; set; }
        public string? IndirizzoCliente { get; set; }
        public string? Sperimentatore { get; set; }
        public string? Responsabile { get; set; }
        public string? IndirizzoResponsabile { get; set; }
        public string? ContattiResponsabile { get; set; }
        public string? Note { get; set; }
        public string? CertificatoResponsabile { get; set; }
        public NsModules.Legacy.RegolazioneSensibilitàAcustica RegolazioneSensibilitàAcustica { get; set; }
        /// <summary>
        /// These initial values stay in effect when stored JSON lacks the property.
        /// </summary>
        public double TemperaturaAmbiente { get; set; } = 20;
        public double PressioneAtmosferica { get; set; } = 100000;
        public double UmiditàRelativa { get; set; } = 50;
        public string? DefaultTemplate { get; set; }
        public string? DefaultTemplateStd { get; set; }
        public bool UseStandardTemplate { get; set; }
        public string? SistemaDiMisura { get; set; }
        public List<MiriLia.RavenDb.Entities.StrumentoMisurazione>? Strumentazione { get; set; }
        public string? Località { get; set; }
        public DateTime MeasurementsDate { get; set; } = DateTime.MinValue;
    }
    public abstract class ReportElement : ViewModelBase
    {
        public ReportElement(ReportElement? root)
        {
            Root = root;
        }
        /// <summary>
        /// Ignored by both Newtonsoft and System.Text.Json, so the parent link is never written and
        /// is null after deserialization unless set again.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public virtual ReportElement? Root
        {
            get => _root;
            set => _root = value;
        }
        private ReportElement? _root;
        [JsonIgnore]
        public virtual string Prefix { get; protected set; } = String.Empty;
        /// <summary>
        /// Each new instance gets a fresh GUID unless a subclass or deserialization replaces it.
        /// </summary>
        public virtual string Id { get; protected set; } = Guid.NewGuid().ToString();
        private string _tagSelezionato = string.Empty;
        public string TagSelezionato
        {
            get
            {
                return _tagSelezionato;
            }
            set
            {
                _tagSelezionato = value;
                this.OnPropertyChanged("TagSelezionato");
            }
        }
        private System.Collections.ObjectModel.ObservableCollection<string> _tagsDisponibili = new System.Collections.ObjectModel.ObservableCollection<string>();
        [JsonIgnore]
        public System.Collections.ObjectModel.ObservableCollection<string> TagsDisponibili
        {
            get => _tagsDisponibili;
            set
            {
                _tagsDisponibili = value;
                this.OnPropertyChanged("TagsDisponibili");
            }
        }

        /// <summary>
        /// Drops the first two characters, then cuts at the first "_" found at or after
        /// Prefix.Length. Example: "[[TABLE_foo_bar" becomes "TABLE_foo_bar"; with Prefix "TABLE_"
        /// (6), the search finds "_" at 9 and returns "TABLE_foo". The tag needs at least two
        /// characters, and the rest must be at least as long as Prefix.
        /// </summary>
        public virtual string GetTagSelezionato(string tag)
        {
            string tmp = tag.Substring(2);
            int index = tmp.IndexOf("_", this.Prefix.Length);
            if (index != -1)
                return tmp.Substring(0, index);
            return tmp;
        }
        /// <summary>
        /// Valore Booleano che rappresenta se l'elemento è incluso nel report.
        /// </summary>
        public bool Included { get; set; }
        public virtual List<List<string>> Arguments { get; set; } = new List<List<string>>();

        /// <summary>
        /// Keeps the distinct fields whose name starts with Prefix, ignoring case. An empty Prefix
        /// keeps every field, and null fields leave just the blank entry.
        /// </summary>
        public virtual void SetTagsDisponibili(List<string> fields)
        {
            List<string> ltags = null;
            if(fields != null)
            {
                ltags = fields.Where(f => Legacy.ReportTemplate.GetFieldName(f).StartsWith(this.Prefix, StringComparison.CurrentCultureIgnoreCase)).Distinct().ToList();
            }
            if (ltags == null)
                ltags = new List<string>();
            TagsDisponibili = new System.Collections.ObjectModel.ObservableCollection<string>(ltags);
            // The blank first entry gives the picker a "no tag" choice.
            TagsDisponibili.Insert(0, "");
            OnPropertyChanged("TagsDisponibili");
        }
    }

    /// <summary>
    /// Charts use the template field itself as the selected tag, with no trimming.
    /// </summary>
    public class ReportGrafico : ReportElement, IReportComponent
    {
        public override string Prefix { get; protected set; } = "GRAPHIC_";
        public string Name { get; set; } = string.Empty;
        private string _didascalia = string.Empty;
        /// <summary>
        /// An unset caption shows the chart's Name instead.
        /// </summary>
        public string Didascalia
        {
            get
            {
                if (!string.IsNullOrEmpty(_didascalia))
                    return _didascalia;
                return this.Name;
            }
            set
            {
                _didascalia = value;
            }
        }
        public string Description { get; set; } = string.Empty;
        public string Header { get; set; } = String.Empty;
        [JsonIgnore]
        public Bitmap? ScreenShot { get; set; }
        /// <summary>
        /// Only this string form of the screenshot is serialized; the Bitmap above is ignored.
        /// </summary>
        public string? ScreenShot2 { get; set; } 
        public ReportGrafico(ReportElement? root) : base(root) {
        }
        [JsonIgnore]
        public string ArgumentSyntax => Prefix + "<name>";

        public override string GetTagSelezionato(string tag)
        {
            return tag;
        }
    }

    public class ReportLivelloAmbientale: ReportElement, IReportComponent
    {
        /// <summary>
        /// Chains to the root constructor, so Arguments is filled here too.
        /// </summary>
        public ReportLivelloAmbientale() : this(null) { }
        [JsonIgnore]
        public override string Prefix { get; protected set; } = "LIVELLO_AMBIENTALE_";
        public string SorgenteId { get; set; } = String.Empty;
        public string MisuraId { get; set; } = String.Empty;
        public Legacy.LegacyReportLivelloAmbientale Internal { get; set; } = new Legacy.LegacyReportLivelloAmbientale();
        public ReportLivelloAmbientale(ReportElement? root) : base(root) 
        {
            this.Arguments = new List<List<string>>();
            // A single argument list holding the names of every public property of the legacy
            // level type, found by reflection.
            this.Arguments.Add(Internal.GetType().GetProperties().Select(p => p.Name).ToList());
        }
        [JsonIgnore]
        public string Name { get => Internal.Name; set => Internal.Name = value; }
        public string Didascalia => Internal.Caption;

        /// <summary>
        /// Rebuilds the base list, replaces each entry that yields an index under
        /// "[[LIVELLO_AMBIENTALE_" with that index's text, and removes duplicates, so fields that
        /// give the same index show as one choice. The previous selection is restored only when it
        /// was set before and is now empty.
        /// </summary>
        public override void SetTagsDisponibili(List<string> fields)
        {
            var curSelection = this.TagSelezionato;
            base.SetTagsDisponibili(fields);
            for (int i = 0; i < this.TagsDisponibili.Count; i++)
            {
                int index = Legacy.ReportTemplate.GetIndexFromField(this.TagsDisponibili[i], "[[LIVELLO_AMBIENTALE_");
                if (index >= 0)
                    this.TagsDisponibili[i] = index.ToString();
            }
            this.TagsDisponibili = new System.Collections.ObjectModel.ObservableCollection<string>(this.TagsDisponibili.Distinct());
            if (!String.IsNullOrEmpty(curSelection) && String.IsNullOrEmpty(this.TagSelezionato))
                this.TagSelezionato = curSelection;
        }

        [JsonIgnore]
        public string ArgumentSyntax => Prefix + "<index>_<LA|LC|LR|LD|LAeq|Ki|Kt|Kb|SogliaDiRumore|SogliaSuperata|SogliaDifferenziale|SogliaDiffSuperata|SogliaDiEmissione|SogliaEmissioneSuperata|ClasseTerritoriale|BonusTempoParziale|DurataComplessivaSorgente|DurataImpostataSorgente";

        /// <summary>
        /// Returns the field's index as text, or an empty string when no index is found.
        /// </summary>
        public override string GetTagSelezionato(string tag)
        {
            var index = Legacy.ReportTemplate.GetIndexFromField(tag, "[[LIVELLO_AMBIENTALE_");
            if(index < 0)
                return string.Empty;
            else
                return index.ToString();
        }
    }

    public class ReportTabella : ReportElement, IReportComponent
    {
        [JsonIgnore]
        public override string Prefix { get; protected set; } = "TABLE_";
        public string Name { get; set; } = string.Empty;
        private string _didascalia = string.Empty;
        public string Didascalia
        {
            get
            {
                if (!string.IsNullOrEmpty(_didascalia))
                    return _didascalia;
                return this.Name;
            }
            set
            {
                _didascalia = value;
            }
        }
        public string Title { get; set; } = string.Empty;
        public ReportTabella() : base(null) { 
        }
        public ReportTabella(List<List<object>> tabella, string typeName, string name, ReportElement? root) : base(root)
        {
            this.Id = Guid.NewGuid().ToString();
            this.ObjTable = tabella;
            this.TypeName = typeName;
            this.Name = name;
        }
        public List<List<object>> ObjTable { get; set; }
        public string TypeName { get; set; }

        /// <summary>
        /// Columns are taken from the cell values of the first row, one per cell, named by index.
        /// An empty or null table gives null.
        /// </summary>
        public LegacyReportTabella? GetLegacyTable()
        {
            LegacyReportTabella? toRet = null;
            if (this.ObjTable?.Count > 0)
            {
                toRet = new LegacyReportTabella();
                toRet.ObjTable = ObjTable;
                toRet.Columns = new List<LegacyReportTabellaColumn>();
                for (int i = 0; i < ObjTable[0].Count; i++)
                {
                    var cell = ObjTable[0][i];
                    // A column's type is the runtime type of its first-row cell, with object used
                    // for null. Example: first row {"a", 3.5, null} gives columns "0" string, "1"
                    // double, "2" object.
                    LegacyReportTabellaColumn column = new LegacyReportTabellaColumn(i.ToString(), cell?.GetType() ?? typeof(object));
                    toRet.Columns.Add(column);
                }
            }
            return toRet;
        }

        [JsonIgnore]
        public string ArgumentSyntax => Prefix + "<name>";
        /// <summary>
        /// The Excel bytes and stream id stay in memory only and are not written to JSON.
        /// </summary>
        [JsonIgnore]
        public byte[]? ObjExcel { get; set; }
        [JsonIgnore]
        public string? IdExcelStream { get; set; }
    }

    public class ReportLAeqTR : ReportElement, IReportComponent
    {
        [JsonIgnore]
        public override string Prefix { get; protected set; } = "LAEQTR_";

        /// <summary>
        /// Unlike the root constructor, this one leaves Arguments as the empty default list.
        /// </summary>
        public ReportLAeqTR() : base(null) { }
        public ReportLAeqTR(ReportElement? root) : base(root) 
        {
            this.Arguments = new List<List<string>>();
            // One argument list with the three modes named in ArgumentSyntax.
            this.Arguments.Add(new List<string>() { "all", "event", "table"});
        }
        /// <summary>
        /// Without an Internal object, Name reads as empty and assignments are dropped.
        /// </summary>
        public string Name
        {
            get
            {
                return Internal?.Name ?? String.Empty;
            }
            set
            {
                if (Internal != null)
                    Internal.Name = value;
            }
        }
        public string Didascalia
        { 
            get
            {
                return Internal?.Didascalia ?? String.Empty;
            }
        }

        /// <summary>
        /// Returns "all" whatever the element's state.
        /// </summary>
        public MiriLia.NsModules.Legacy.ReportLaeqTrType GetLaeqTRType()
        {
            return NsModules.Legacy.ReportLaeqTrType.all;
        }
        public LegacyReportLAeqTR? Internal { get; set; }
        [JsonIgnore]
        public string ArgumentSyntax => Prefix + "<key>_<all|event|table>";
        /// <summary>
        /// Same pattern as the environmental-level override, but keyed on "[[LAEQTR_": entries
        /// become their index text, duplicates collapse, and a cleared selection is restored.
        /// </summary>
        public override void SetTagsDisponibili(List<string> fields)
        {
            var curSelection = this.TagSelezionato;
            base.SetTagsDisponibili(fields);
            for (int i = 0; i < this.TagsDisponibili.Count; i++)
            {
                int index = Legacy.ReportTemplate.GetIndexFromField(this.TagsDisponibili[i], "[[LAEQTR_");
                if (index >= 0)
                    this.TagsDisponibili[i] = index.ToString();
            }
            this.TagsDisponibili = new System.Collections.ObjectModel.ObservableCollection<string>(this.TagsDisponibili.Distinct());
            if (!String.IsNullOrEmpty(curSelection) && String.IsNullOrEmpty(this.TagSelezionato))
                this.TagSelezionato = curSelection;
        }
    }
    /// <summary>
    /// Prefix is not overridden here, so it stays empty: the base SetTagsDisponibili keeps every
    /// field, and ArgumentSyntax reduces to "&lt;key&gt;".
    /// </summary>
    public class ReportExcelTable : ReportElement, IReportComponent
    {
        public string AttachId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Didascalia { get; set; } = string.Empty;
        public ReportExcelTable() : base(null) { }
        public ReportExcelTable(ReportElement? root) : base(root) { }
        /// <summary>
        /// The table bytes are not serialized, while AttachId is kept.
        /// </summary>
        [JsonIgnore]
        public byte[] Tabella { get; set; } = new Byte[] { };
        [JsonIgnore]
        public virtual string ArgumentSyntax => Prefix + "<key>";
    }
}
