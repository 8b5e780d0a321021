using MiriLia.NsUtility;
using MiriLia.NsModules.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using static MiriLia.NsUtility.FunzioniMatematiche;
using static MiriLia.NsModules.Db.TimeSerie;

namespace MiriLia.NsModules.Db
{
    /// <summary>
    /// All the information about the decay of the reverberation
    /// </summary>
    public class RettaDiDecadimento
    {
        /// <summary>
        /// The time at which the T60 value is
        /// </summary>
        [JsonIgnore]
        public double TempoDiRiverbero { get; set; }

        /// <summary>
        /// The slope of the line
        /// </summary>
        public double Slope { get; set; }

        /// <summary>
        /// The value of the offset of the line
        /// </summary>
        public double Offset { get; set; }

        /// <summary>
        /// The T60 value
        /// </summary>
        public double T60 { get; set; }

        /// <summary>
        /// The correlation between the points used and the line
        /// </summary>
        public double Correlation { get; set; }

        /// <summary>
        /// linearity value
        /// </summary>
        public double Linearity { get; set; }

        /// <summary>
        /// Get the point on the x-axis corresponding to the ordinate
        /// </summary>
        /// <param name="y">Ordinate value</param>
        /// <returns>Value on the x-axis</returns>
        public double X(double y)
        {
            // A horizontal line (zero slope) has no unique abscissa, so Offset is returned instead
            // of dividing by zero.
            double returnValue = Offset;
            if (Slope != 0)
                returnValue = (y - Offset) / Slope;
            return returnValue;
        }

        /// <summary>
        /// Get the timestamp on the x-axis corresponding to the ordinate
        /// </summary>
        /// <param name="y">Ordinate value</param>
        /// <param name="from">Reference timestamp</param>
        /// <returns>timestamp</returns>
        public double Xmilliseconds(double y, DateTime from)
        {
            // X gives an OLE Automation date in days; subtracting the OA epoch turns it into a
            // span, e.g. 0.5 days gives 43,200,000 ms. The time of day of from is then removed, so
            // the result is relative to that reference and ignores its date part.
            TimeSpan ts = (DateTime.FromOADate(X(y)) - DateTime.FromOADate(0));
            return ts.TotalMilliseconds - from.TimeOfDay.TotalMilliseconds;
        }

        /// <summary>
        /// Get the Ordinate corresponding to the point x on the x-axis
        /// </summary>
        /// <param name="x">Value on the x-axis</param>
        /// <returns>The ordinate value</returns>
        public double Y(double x)
        {
            return x * Slope + Offset;
        }

        /// <summary>
        /// Get the lenght of the interval on the x-axis corresponding to the length value on the y-axis
        /// </summary>
        /// <param name="lengthY">Lenght value on the y-axis</param>
        /// <returns>lenght value on the x-axis</returns>
        public double GetLenghtIntervalX(double lengthY, double period)
        {
            // -1 is returned when no divisor from 10 down to 3 yields a sub-interval longer than
            // three periods.
            double resize = -1;
            // Divisors are tried from the finest (10) to the coarsest (3), so the first match is
            // the shortest sub-interval that still spans more than three sampling periods.
            for (int i = 10; i >= 3; i--)
            {
                // The abscissa span between level 0 and level -lengthY does not depend on i. It is
                // NaN only when the slope is zero, because X then returns Offset for both points
                // and the subtraction gives 0, not NaN. NaN can still come from NaN or infinite
                // Slope or Offset.
                double diff = X(0) - X(-lengthY);

                if (double.IsNaN(diff))
                    continue;

                // Worked example: diff = 0.00001 days (864 ms) and period = 25 ms. With i = 10 the
                // result is 86.4 ms, which is more than 75 ms, so 86.4 is returned.
                double lengthInterval = diff / i;
                try
                {
                    // DateTime.FromOADate throws ArgumentException when the value is outside the
                    // OA date range. The catch below wraps the exception with the inputs so the
                    // failing values can be seen.
                    TimeSpan ts = TimeSpan.FromTicks(DateTime.FromOADate(lengthInterval).Ticks - DateTime.FromOADate(0).Ticks);
                    if (3 * period < ts.TotalMilliseconds)
                    {
                        resize = ts.TotalMilliseconds;
                        break;
                    }
                }
                catch (Exception ee)
                {
                    throw new Exception(string.Format("diff={0} - rate={1} - lengthInterval={2}", diff, i, lengthInterval), ee);
                }

            }

            return resize;

        }

        /// <summary>
        /// static costructor of an instance of the <see cref="RettaDiDecadimento"/> class
        /// </summary>
        /// <param name="left">Left point of the measurement line</param>
        /// <param name="top">Top point of the measurement line</param>
        /// <param name="right">Right point of the measurement line</param>
        /// <param name="bottom">Bottom point of the measurement line</param>
        /// <param name="T60val">The ordinate value of the T60 time</param>
        /// <returns>An instance of the <see cref="RettaDiDecadimento"/> class</returns>
        public static RettaDiDecadimento FromDinamicaRect(double left, double top, double right, double bottom, double T60val)
        {
            RettaDiDecadimento rdd = new RettaDiDecadimento();
            // The line runs from the top-left corner to the bottom-right corner of the rectangle.
            // When right equals left the slope is infinite or NaN, and so are Offset and T60.
            rdd.Slope = (bottom - top) / (right - left);
            // The offset is the intercept at x = 0, found by making the line pass through (left,
            // top).
            rdd.Offset = top - rdd.Slope * left;            
            // T60 holds the abscissa where the line reaches the level T60val, not a duration. The
            // duration is TempoDiRiverbero.
            rdd.T60 = (T60val - rdd.Offset) / rdd.Slope;
            // IsNormal rejects zero, NaN, infinities and subnormal values. Any of these would make
            // FromOADate fail or give a meaningless time, and TempoDiRiverbero then stays 0.
            if (double.IsNormal(rdd.T60))
                rdd.TempoDiRiverbero = GetTimeFromLeft(left, rdd.T60).TotalMicroseconds / 1000;

            return rdd;

        }


        /// <summary>
        /// Regression method of an instance of the <see cref="RettaDiDecadimento"/> class
        /// </summary>
        /// <param name="x">x-axis points coordinates</param>
        /// <param name="y">y-axis points corodinates</param>
        /// <param name="left">Left point of the measurement line</param>
        /// <param name="T60val">The reference point of the line that's used to calculate the T60</param>
        /// <returns>An instance of the <see cref="RettaDiDecadimento"/> class</returns>
        public static RettaDiDecadimento Regressione(double[] x, double[] y, double left, ref double T60val)
        {
            (double A, double B) = FunzioniMatematiche.Regression(x, y);

            RettaDiDecadimento rdd = new RettaDiDecadimento();
            // Regression returns the intercept first and the slope second, and this order is
            // relied on here.
            rdd.Offset = A;
            rdd.Slope = B;
            // The reference level is the fitted value at the first sample, not the measured one.
            // The T60 target is placed 60 dB below it and returned to the caller through T60val.
            double point1 = rdd.Y(x[0]);
            // For example, if the fit gives 85 dB at x[0], T60val becomes 25.
            T60val = point1 - 60;
            // With a zero slope the line never reaches the target, so T60, TempoDiRiverbero and
            // Correlation keep their default value of 0.
            if (rdd.Slope != 0)
            {
                rdd.T60 = (T60val - rdd.Offset) / rdd.Slope;
                rdd.TempoDiRiverbero = RettaDiDecadimento.GetTimeFromLeft(left, rdd.T60).TotalMicroseconds / 1000;
                rdd.Correlation = FunzioniMatematiche.Correlation(x, y);
            }

            return rdd;
        }

        /// <summary>
        /// Get a <see cref="TimeSpan"/> value from <see cref="left"/> and <see cref="x"/>
        /// </summary>
        /// <param name="left">Left point of the line</param>
        /// <param name="x">X-axis measurment point</param>
        /// <returns>The lenght as a <see cref="TimeSpan"/> value</returns>
        private static TimeSpan GetTimeFromLeft(double left, double x)
        {
            // Conversion failures are only logged. The caller receives TimeSpan.Zero, which cannot
            // be told apart from a real zero span.
            BaseLogged bl = new BaseLogged();
            TimeSpan ts = TimeSpan.Zero;
            try
            {
                // Both values are OA dates in days. FromOADate throws when a value lies outside
                // its range, and that exception is handled by the catch below.
                DateTime ott = DateTime.FromOADate(x);
                DateTime ottLeft = DateTime.FromOADate(left);
                ts = ott - ottLeft;
            }
            catch (Exception ex)
            {
                bl.Log.Error(ex);
            }

            return ts;
        }


    }

    [DebuggerDisplay("{Name} - {Id}")]
    public class Project
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Descrizione { get; set; }
        public DateTime DataCreazione { get; set; }
        public DateTime DataUltimaModifica { get; set; }
        public string ParentProject { get; set; }
        /// <summary>
        /// Lists are created at construction, so callers can add to them without a null check.
        /// Markers and Tonali have no initializer and may be null.
        /// </summary>
        public List<Document> Documents { get; set; } = new List<Document>();
        public List<Vista> Viste { get; set; } = new List<Vista>();
        public List<Sorgente> Markers { get; set; }
        public List<Report> Reports { get; set; } = new List<Report>();
        public ComponentiTonali Tonali { get; set; }
        public ProjectConfig Config { get; set; } = new ProjectConfig();
        /// <summary>
        /// The type is nullable so that a stored project without this field can deserialize, even
        /// though new instances default to false.
        /// </summary>
        public bool? IsDemo { get; set; } = false;
        public List<Document> NuoviDocumenti { get; set; } = new List<Document>();
        public Building Building { get; set; } = new Building();

        public Modules? Module { get; set; } = Modules.Ns5;


    }

    public class ProjectConfig
    {
        public PhonLevelNormative NormativaIsofoniche { get; set; } = PhonLevelNormative.Fletcher;
        public bool NoCodeAsResidual { get; set; } = true;

     
        /// <summary>
        /// Normativa adottata per il calcolo del livellosonoro
        /// </summary>
        [JsonIgnore]
        public virtual Normativa NormativaDiRiferimento
        {
            get => _normativaDiRiferimento;
            set
            {
                this._normativaDiRiferimento = value;
                // Only the name is serialized, because the object itself is JsonIgnore. Setting
                // null stores an empty name so that the two stay consistent.
                this.NormativaDiRiferimentoName = value?.Name ?? string.Empty;
            }
        }

        private Normativa _normativaDiRiferimento = null;

        public string NormativaDiRiferimentoName { get; set; } = string.Empty;

        /// <summary>
        /// Classe territoriale utilizzata per la verifiche normative
        /// </summary>
        [JsonIgnore]
        public ClasseTerritoriale ClasseTerritoriale
        {
            get => _classeTerritoriale;
            set
            {
                this._classeTerritoriale = value;
                // Only the id is persisted. After deserialization the object keeps its initializer
                // value until the property is set again.
                ClasseTerritorialeId = this._classeTerritoriale?.Id ?? string.Empty;
            }
        }

        /// <summary>
        /// This initializer is a new empty instance, not null. ClasseTerritorialeId keeps its own
        /// empty default unless the setter runs.
        /// </summary>
        private ClasseTerritoriale _classeTerritoriale = new ClasseTerritoriale();

        public string ClasseTerritorialeId { get; set; } = string.Empty;
        [JsonIgnore]
        public List<Normativa> Normative { get; set; } = new List<Normativa>();
        public MetodoCalcoloTonale MetodoCalcoloTonale { get; set; }
        public List<double> Percentili { get; set; } = new List<double>();
        public AxisSettings AxisSettings { get; set; } = new AxisSettings();

    }

    [DebuggerDisplay("{Name}")]
    public class Document
    {
        public const string TH_MEASUREMENTTYPE_REPORT = "REPORTS";
        public const string TH_MEASUREMENTTYPE_GLOBAL = "GLOBALS";
        public const string TH_MEASUREMENTSTEP_CONTINUE = "CONT";
        public const string TH_MEASUREMENTSTEP_DAILY = "DAILY";
        public const string TH_TYPE_INST = "INST";
        public const string TH_TYPE_AVG = "AVG";
        public const string TH_TYPE_MIN = "MIN";
        public const string TH_TYPE_MAX = "MAX";
        public const string SPECTRE_TYPE_AVG = "AVG";
        public const string SPECTRE_TYPE_MIN = "MIN";
        public const string SPECTRE_TYPE_MAX = "MAX";


        public string Name { get; set; } = string.Empty;
        public string OriginalPath { get; set; } = string.Empty;
        public string Workspace { get; set; } = string.Empty;
        // Misure inserite negli oggetti del progetto
        public List<MeasureRef> SingleMeasures { get; set; } = new List<MeasureRef>();
        public List<MeasureRef> ReportMeasures { get; set; } = new List<MeasureRef>();
        /// <summary>
        /// These names are lowercase, and JSON is bound by property name, so renaming them changes
        /// the stored field names.
        /// </summary>
        public List<MeasureRef> octaveMeasures { get; set; } = new List<MeasureRef>();
        public List<MeasureRef> thirdOctaveMeasures { get; set; } = new List<MeasureRef>();
        public List<MeasureRef> FFTMeasures { get; set; } = new List<MeasureRef>();
        public List<MeasureRef> MisurePerPeriodo { get; set; } = new List<MeasureRef>();
        public List<MeasureRef> DettaglioMisure { get; set; } = new List<MeasureRef>();
        public List<MeasureRef> Reverberation { get; set; } = new List<MeasureRef>();

        /// <summary>
        /// The Doc lists are runtime copies that are never serialized. Only the MeasureRef lists
        /// above are stored.
        /// </summary>
        [JsonIgnore]
        public List<MeasureDoc> SingleMeasuresDoc { get; set; } = new List<MeasureDoc>();
        [JsonIgnore]
        public List<MeasureDoc> ReportMeasuresDoc { get; set; } = new List<MeasureDoc>();
        [JsonIgnore]
        public List<OctaveMeasureDoc> OctaveMeasuresDoc { get; set; } = new List<OctaveMeasureDoc>();
        [JsonIgnore]
        public List<OctaveMeasureDoc> ThirdOctaveMeasuresDoc { get; set; } = new List<OctaveMeasureDoc>();
        [JsonIgnore]
        public List<OctaveMeasureDoc> FFTMeasuresDoc { get; set; } = new List<OctaveMeasureDoc>();
        [JsonIgnore]
         public List<MeasureDoc> MisurePerPeriodoDoc { get; set; } = new List<MeasureDoc>();
        [JsonIgnore]
         public List<MeasureDoc> DettaglioMisureDoc { get; set; } = new List<MeasureDoc>();
        [JsonIgnore]
         public List<MeasureDoc> ReverberationDoc { get; set; } = new List<MeasureDoc>();
         public List<Sorgente> Markers { get; set; } = new List<Sorgente>();
         public List<Vista> Viste { get; set; } = new List<Vista>();
         public List<AnalisiStatistica> AnalisiStatistiche { get; set; } = new List<AnalisiStatistica>();
        public List<ComponentiImpulsive> ImpulsiPerFascia { get; set; } = new List<ComponentiImpulsive>();

        [JsonIgnore]
        public List<(OctaveMeasureDoc, TimeHistory)> NuoviSpettri { get; set; } = new List<(OctaveMeasureDoc, TimeHistory)>();
        [JsonIgnore]
        public List<(MeasureDoc, TimeHistory)> NuoveMisure { get; set; } = new List<(MeasureDoc, TimeHistory)>();
        [JsonIgnore]
        public Dictionary<string, string> MeasureIdRef { get; set; } = new Dictionary<string, string>();
        public Document()
        {
            // This resets the same lists the initializers already created. The effect is
            // unchanged, but any initializer change here must be mirrored.
            SingleMeasures = new List<MeasureRef>();
            ReportMeasures = new List<MeasureRef>();
            octaveMeasures = new List<MeasureRef>();
            thirdOctaveMeasures = new List<MeasureRef>();
            FFTMeasures = new List<MeasureRef>();
            // Metadata, Impulsi and Tonali are never null on a freshly constructed document.
            metadata = new Metadata();
            Impulsi = new ComponentiImpulsive();
            Tonali = new ComponentiTonali();
        }

        public IntervalloDateTime Intervallo { get; set; }

        public List<GlobalValue> Globals { get; set; } = new List<GlobalValue>();
        public List<MeasureDoc> Reports { get; set; } = new List<MeasureDoc>();
        public List<MeasureDoc> EventConfigs { get; set; } = new List<MeasureDoc>();
        public List<EventValue> Events { get; set; } = new List<EventValue>();
        public Dictionary<string, OctaveEventMeasureDoc> OctaveEvents { get; set; } = new Dictionary<string, OctaveEventMeasureDoc>();
        public Dictionary<string, StatisticsMeasureDoc> StatisticsEvents { get; set; } = new Dictionary<string, StatisticsMeasureDoc>();
        public Dictionary<string, StatisticsTimeMeasureDoc> StatisticsTime { get; set; } = new Dictionary<string, StatisticsTimeMeasureDoc>();
        /// <summary>
        /// MinValue marks a record time that has not been set.
        /// </summary>
        public DateTime RecordTime { get; set; } = DateTime.MinValue;
        public string SourcePositionRead { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;

        public List<SoundSessionAttachment> Attachments { get; set; } = new List<SoundSessionAttachment>();
        public DateTime TimestampMax { get; set; } = DateTime.MinValue;
        public string Application { get; set; } = string.Empty;


        public Metadata metadata { get; set; }


        public ComponentiImpulsive Impulsi { get; set; }

        public ComponentiTonali Tonali { get; set; }

        public MeasureType MeasureType { get; set; }

    }
 
    public class Metadata
    {
        public string[] timeseries { get; set; }
        public DateTime lastmodified { get; set; }
        public string collection { get; set; } = string.Empty;
        public string RavenClrType { get; set; } = string.Empty;
        public string changevector { get; set; } = string.Empty;
        public string flags { get; set; } = string.Empty;
        public string id { get; set; } = string.Empty;
    }

    public class MeasureRef
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The default colour is 0xffffff, which is white in RGB.
        /// </summary>
        public int Color { get; set; } = 0xffffff;
        public string IdParent { get; set; } = string.Empty;
        public bool CanSave { get; set; } = true;
        public string CloudMeasureId { get; set; } = string.Empty;
        public MeasureRef()
        {
        }
        public MeasureRef(string id)
        {
            this.Id = id;
        }
        public MeasureRef(string id, string name, bool canSave, string cloudMeasureId, string idParent = null)
        {
            this.Id = id;
            this.Name = name;
            this.CanSave = canSave;
            // idParent defaults to null here, which overrides the empty-string initializer.
            this.IdParent = idParent;
            this.CloudMeasureId = cloudMeasureId;
        }

        public bool Active { get; set; } = true;

        public override string ToString()
        {
            return this.Id;
        }
        public override int GetHashCode()
        {
            // The hash uses only Id, which matches Equals. A null Id throws here, and changing Id
            // while the instance is in a hash set or dictionary makes it unreachable.
            return this.Id.GetHashCode();
        }
        public override bool Equals([NotNullWhen(true)] object obj)
        {
            // Reference equality is checked first, then two distinct instances compare equal when
            // their Id strings are equal, regardless of Name, Color or other fields.
            bool ret = base.Equals(obj);
            if (!ret)
            {
                if (obj is MeasureRef mr)
                    ret = mr.Id == this.Id;
            }
            return ret;
        }
    }

    [DebuggerDisplay("{Label2}")]
    public class MeasureDoc : ViewModelBase
    {


        public string Id { get; set; } = string.Empty;

        public string name { get; set; } = string.Empty;
        public string parameter { get; set; } = string.Empty;
        public string unitOfMeasure { get; set; } = string.Empty;
        public string attribute { get; set; } = string.Empty;
        public double period { get; set; }
        public string measureId { get; set; } = string.Empty;
        public string ponderation { get; set; } = string.Empty;
        public string classe { get; set; } = string.Empty;
        public int format { get; set; }
        public string integration { get; set; } = string.Empty;
        public int size { get; set; }
        public string type { get; set; } = string.Empty;
        public List<int> GapIndex { get; set; } = new List<int>();
        public Metadata metadata { get; set; } = new Metadata();
        public string CloudMeasureId { get; set; } = string.Empty;
        public string CloudSessionId { get; set; } = string.Empty;
        public string CloudWorkspace { get; set; } = string.Empty;
        public string CloudLabel { get; set; } = string.Empty;

        public string MeasurementType { get; set; } = string.Empty;

        public string MeasurementStep { get; set; } = string.Empty;

        public MeasureDoc()
        {

        }


        /// <summary>
        /// Inizializza una istanza della classe <see cref="MeasureDoc" />
        /// </summary>
        /// <param name="src">Istanza da cui effettuare la copia</param>
        public MeasureDoc(MeasureDoc src)
        {
            this.Id = src.Id;
            this.name = src.name;
            this.parameter = src.parameter;
            this.unitOfMeasure = src.unitOfMeasure;
            this.attribute = src.attribute;
            this.period = src.period;
            this.ponderation = src.ponderation;
            this.measureId = src.measureId;
            this.classe = src.classe;
            this.format = src.format;
            this.integration = src.integration;
            this.size = src.size;
            this.type = src.type;
            // The copy gets fresh metadata. GapIndex, Document and the Cloud fields start at their
            // defaults instead of being taken from src.
            this.metadata = new Metadata();
            this.MeasurementType = src.MeasurementType;
            this.MeasurementStep = src.MeasurementStep;

        }

        public override string ToString()
        {
            return parameter + Environment.NewLine + unitOfMeasure + Environment.NewLine + attribute + Environment.NewLine + period.ToString();
        }



        public bool UseTimestampsAsSpan { get; set; }
        /// <summary>
        /// Label2 gives the part of Id before the first '/'.
        /// </summary>
        public string Label2 => Label();
        public string Label4
        {
            get
            {
                // The cloud label is appended only when it is present. For example, "A/B" with the
                // cloud label "X" gives "A - X".
                if (!string.IsNullOrEmpty(CloudLabel))
                    return Label2 + " - " + CloudLabel;
                return Label2;
            }
        }

        public string Label(bool original = true)
        {
            string label = Id;
            // Split always returns at least one element, so with original set the first segment is
            // taken. Without original, the second segment is taken if there is one; otherwise the
            // whole Id is used. For example, "A/B" gives "A" with original and "B" without it.
            string[] split = Id.Split('/');
            if (split.Length != 0 & original)
                label = split[0];
            if (split.Length > 1 & !original)
                label = split[1];
            return label;
        }

        public string Label3(MeasureDoc original = null)
        {
            if (original != null)
                return original.Label();

            return Label();
        }

        /// <summary>
        /// A measure is global only when it is both of type GLOBALS and of step CONT.
        /// </summary>
        public bool IsGlobal => MeasurementType == Document.TH_MEASUREMENTTYPE_GLOBAL && MeasurementStep == Document.TH_MEASUREMENTSTEP_CONTINUE;

 
        /// <summary>
        /// The value <see cref="true"/> when the measure integration is set to 'FAST'
        /// </summary>
        public bool IsFast => integration == "FAST";

        /// <summary>
        /// The equipment variants exclude global measures and require instantaneous values.
        /// </summary>
        public bool IsFastForEquipment => IsFast && !IsGlobal && IsInst;
        public bool IsSlowForEquipment => IsSlow && !IsGlobal && IsInst;

        /// <summary>
        /// The value <see cref="true"/> when the measure integration is set to 'SLOW'
        /// </summary>
        public bool IsSlow => integration == "SLOW";


        /// <summary>
        /// The value <see cref="true"/> when the measure is indentify as Leq measure
        /// </summary>
        public bool IsLeq
        {
            get
            {
                bool ret = parameter == "LEQS";

                if (!ret)
                {
                    if (integration == "LIN" && type == "INST")
                    {
                        // When name is null, parameter is checked instead. The name is lowercased
                        // and trailing spaces are trimmed.
                        string check = name?.ToLower() ?? parameter.ToLower();
                        check = check.TrimEnd(' ');
                        // The pattern matches anywhere in the string: an "l", an optional
                        // parenthesised single character, then "e" followed by zero or more "q".
                        // For example, "l(a)eq" and "laeq" both match.
                        Match match = Regex.Match(check, @"l\(?.\)?eq*");
                        if (!match.Success)
                        {
                            // The parameter is tried as a second chance only when the trimmed,
                            // lowercased name is identical to name, that is, when name was already
                            // lowercase with no trailing spaces.
                            if (check == name)
                                match = Regex.Match(parameter.ToLower(), @"l\(?.\)?eq*");
                        }
                        ret = match.Success;
                    }
                }

                if (!ret)
                    ret = GlobalConstants.INTEGRATION_FOR_LEQ.Contains(integration);


                return ret;
            }
        }

        public bool IsAvg => type == "AVG";
        public bool IsInst => type == "INST";

        /// <summary>
        /// The <see cref="Document"/> instance that's belonging to this<see cref="MeasureDoc"/>
        /// </summary>
        [JsonIgnore]
        public Document Document { get; set; }
        [JsonIgnore]
        public bool CompatibleWithEquipmentAnalysis => (this is OctaveMeasureDoc) ? true : ((IsLeq || IsFastForEquipment || IsSlowForEquipment) && IsInst) ? ponderation == "A" || ponderation == "C" : false;
    }


// OctaveMeasureDoc, OctaveEventMeasureDoc, StatisticsMeasureDoc, StatisticsTimeMeasureDoc: built from the fuller copy in MeasureDoc_Octave.cs.
#if REPEATED_COPY
    [DebuggerDisplay("{Label2}")]
    public class OctaveMeasureDoc : MeasureDoc
    {
        public const string SPECTRE_TYPE_AVG = "AVG";

        public string spectreAverageType { get; set; } = string.Empty;



        public string auxiliaryPond { get; set; } = string.Empty;
        public List<double> bands { get; set; } = new List<double>();
        public string additionalValueMeasureId { get; set; } = string.Empty;
        public List<IntervalloDateTime> Intervalli { get; set; } = new List<IntervalloDateTime>();
        private bool _active = true;

        /// <summary>
        /// The cloud id reference of the measure on the main spectre
        /// </summary>
        public string MainMeasureId { get; set; } = string.Empty;
        public string SorgenteId { get; set; } = string.Empty;

        public OctaveMeasureDoc()
        {
        }

        public OctaveMeasureDoc(OctaveMeasureDoc src) : base(src)
        {
            // spectreType and spectreAverageWeight are aliases of type and integration, so these
            // lines overwrite the values copied by the base constructor with the same values.
            this.spectreType = src.spectreType;
            this.spectreAverageType = src.spectreAverageType;
            this.spectreAverageWeight = src.spectreAverageWeight;
            this.auxiliaryPond = src.auxiliaryPond;
            this.shift = src.shift;
            // The bands and the intervals are copied into new lists, so the copy does not share
            // them with src.
            this.bands = src.bands.ToList();
            this.additionalValueMeasureId = src.additionalValueMeasureId;
            this.IntervalloMisura = src.IntervalloMisura;
            this.MainMeasureId = src.MainMeasureId;
            this.Intervalli = src.Intervalli?.ToList() ?? new List<IntervalloDateTime>();
            this.UseAllTimeStamps = src.UseAllTimeStamps;
            this.Third = src.Third;
            this.SorgenteId = src.SorgenteId;
            band_step = src.band_step;
            band_start = src.band_start;
            band_number = src.band_number;
            this.MeasurementStep = src.MeasurementStep;
            this.MeasurementType = src.MeasurementType;
            DecayType = src.DecayType;
            Active = src.Active;
        }

        public OctaveMeasureDoc(string label, string ponderation, double period, string spectreAverageType, string spectreAverageWeight, List<double> bands, string nameDoc)
        {
            // More bands than the octave table holds is taken to mean a third-octave spectrum. The
            // octave table has 11 bands and the third-octave table has 32.
            bool isThird = bands.Count > GetOctaveBands().Length;
            // Both the type and the integration of the base class are set through the chained
            // assignments, since the spectre properties alias them.
            spectreType = type = spectreAverageType;
            spectreAverageWeight = integration = spectreAverageWeight;
            this.auxiliaryPond = auxiliaryPond;
            this.shift = shift;
            this.bands = bands;
            this.Third = isThird;
            CloudLabel = label;
            this.period = period;
            this.ponderation = ponderation;
            string pm = isThird ? "THIRD_OCTAVE" : "OCTAVE";
            // For example, a period of 125 on octave bands gives "OCTAVE_125".
            this.measureId = $"{pm}_{period}";
            this.name = measureId;
            this.unitOfMeasure = "dB";
            (string, string, string) info = TimeSerie.GetMeasureId(pm, ponderation, period, nameDoc);
            // Only the third element of the tuple from GetMeasureId is used, and null is turned
            // into an empty id.
            this.Id = info.Item3 ?? "";
        }

        public string spectreType
        {
            // Reading or writing spectreType reads or writes type directly, so the two can never
            // differ.
            get => type;
            set => type = value;
        }



        public string spectreAverageWeight
        {
            // spectreAverageWeight shares storage with integration, so IsFast and IsSlow react to
            // it.
            get => integration;
            set => integration = value;
        }
        public bool shift { get; set; }

        public TimeSpan? IntervalloMisura { get; set; }

        public bool UseAllTimeStamps { get; set; }
        public bool Third { get; set; }
        public double ValoreDiSpicco { get; set; }
        public double band_start { get; set; }
        public double band_step { get; set; }
        public int band_number { get; set; }
        [JsonIgnore]
        public bool IsAverage => spectreType == SPECTRE_TYPE_AVG;
        [JsonIgnore]
        public bool CouldBeReverberation => spectreType != SPECTRE_TYPE_AVG;

        [JsonIgnore]
        public DecayType DecayType { get; set; }

        [JsonIgnore]
        public bool IsFFT => spectreType == SpectreType.FFT.ToString();


        public static double[] GetThirdBands()
        {
            return new double[] { 16, 20, 25, 31.5, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630, 800, 1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000, 10000, 12500, 16000, 20000 };
        }
        public static int[] IndexOfThirOctaveBands(double[] bands)
        {
            // A band that is not in the third-octave table gets -1. With more than 32 bands nothing
            // is looked up, and every index stays 0.
            int[] res = new int[bands.Length];
            List<double> lbands = GetThirdBands().ToList();
            if (bands.Length <= 32)
            {
                for (int i = 0; i < bands.Length; i++)
                    res[i] = lbands.IndexOf(bands[i]);
            }

            return res;
        }

        public static double[] GetOctaveBands()
        {
            return new double[] { 16, 31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };
        }
        public string GetLabel(string band)
        {
            band = Facility.GetKilo(band, "Hz");
            return $"{band}  {period}ms";

        }

        public bool Active
        {
            get => _active;
            set
            {
                _active = value;
                // Views bound to Active are notified on every set, even when the value does not
                // change.
                OnPropertyChanged(nameof(Active));
            }
        }
        public static string SetLabel(string pond, bool third, string averageWeight, string averageType)
        {
            string thrdAvg = third ? "T" : "";
            // LIN gives "eq"; any other weight gives its first letter plus "p". An empty
            // averageWeight throws IndexOutOfRangeException.
            string pondLow = averageWeight == "LIN" ? "eq" : $"{averageWeight[0]}p";

            string averageText = "";
            if (averageType == OctaveMeasureDoc.SPECTRE_TYPE_AVG)
                averageText = ",T";
            else if (averageType == Document.SPECTRE_TYPE_MAX)
                averageText = ",Mx";
            else if (averageType == Document.SPECTRE_TYPE_MIN)
                averageText = ",Mn";


            // For example, pond "A", third true, weight "FAST" and type "AVG" give "LATOFp,T".
            return $"L{pond}{thrdAvg}O{pondLow}{averageText}";
        }

        /// <summary>
        /// The value <see cref="true"/> if this <see cref="OctaveMeasureDoc"/> instance has a minimum spectre to compare
        /// </summary>
        /// <param name="omd">The <see cref="OctaveMeasureDoc"/> instance that will be compared</param>
        /// <returns>A <see cref="bool"/> value that identifies adequancy of the instance to the comparison</returns>
        public bool CompareSpettroMinimi(OctaveMeasureDoc omd)
        {
            bool ret = false;
            // An empty MainMeasureId on this instance makes the result false regardless of omd.
            // The ids are compared ignoring case.
            if (!string.IsNullOrEmpty(this.MainMeasureId))
            {
                ret = string.Compare(omd.MainMeasureId, MainMeasureId, true) == 0 && omd.IntervalloMisura == this.IntervalloMisura && omd.UseAllTimeStamps == this.UseAllTimeStamps;
            }

            if (ret)
            {
                // Each interval of omd must equal the interval at the same position in this
                // instance. The counts are not compared, and an empty list on either side passes.
                int count = Math.Min(omd.Intervalli.Count, Intervalli.Count);
                for (int k = 0; k < count; k++)
                {
                    IntervalloDateTime idt = omd.Intervalli[k];
                    IntervalloDateTime idt1 = Intervalli[k];
                    if (idt.Start != idt1.Start || idt.End != idt1.End)
                    {
                        ret = false;
                        break;
                    }
                }
            }

            return ret;
        }
    }

    [DebuggerDisplay("{Label}")]
    public class OctaveEventMeasureDoc : OctaveMeasureDoc
    {
        public List<EventOctaveValue> Values { get; set; } = new List<EventOctaveValue>();

        public OctaveEventMeasureDoc()
           : base()
        {

        }
    }

    public class StatisticsMeasureDoc : MeasureDoc
    {
        /// <summary>
        /// Classi di misura per la creazione degli istogrammi
        /// </summary>
        public double[][] Classes { get; set; } = new double[0][];
        public List<EventOctaveValue> Values { get; set; } = new List<EventOctaveValue>();

        public StatisticsMeasureDoc()
            : base()
        {
        }

        public StatisticsMeasureDoc(StatisticsMeasureDoc src) : base(src)
        {
            period = src.period;
            ponderation = src.ponderation;
            classe = src.classe;
            format = src.format;
            integration = src.integration;
            size = src.size;
            type = src.type;
            metadata = new Metadata();
            MeasurementType = src.MeasurementType;
            MeasurementStep = src.MeasurementStep;
            // ToArray copies only the outer array. The inner class arrays are shared with src, and
            // so are the Values from the base copy, which are not copied at all.
            Classes = src.Classes.ToArray();
        }
    }

    public class StatisticsTimeMeasureDoc : MeasureDoc
    {
        /// <summary>
        /// Classi di misura di rumore per la creazione degli istogrammi
        /// </summary>
        public double[][] Classes { get; set; } = new double[0][];
        public List<StatisticsTimeValue> Values { get; set; } = new List<StatisticsTimeValue>();

        public StatisticsTimeMeasureDoc()
            : base()
        {
        }

        public StatisticsTimeMeasureDoc(StatisticsTimeMeasureDoc src) : base(src)
        {
            period = src.period;
            ponderation = src.ponderation;
            classe = src.classe;
            format = src.format;
            integration = src.integration;
            size = src.size;
            type = src.type;
            metadata = new Metadata();
            MeasurementType = src.MeasurementType;
            MeasurementStep = src.MeasurementStep;
            // The outer array is new, but the inner arrays are the same instances as in src, so
            // changing one class bound changes both.
            Classes = src.Classes.ToArray();
        }
    }

#endif
}
