/*
 * The measurement model of one recording: creation time, time span, instrument list, recording
 * configuration and the single-value, octave and third-octave time series, written from what the
 * NS1 converter reads of it.
 */
using MiriLia.NsModules.Ns1;
using MiriLia.RavenDb.Entities;
using Newtonsoft.Json.Linq;

namespace MiriLia.NsModules
{
    public class Dl5
    {
        public DateTime createdAt { get; set; }
        public DateTime minTimestamp { get; set; }
        public DateTime maxTimestamp { get; set; }
        public List<StrumentoMisurazione> StrumentiMisurazione { get; set; } = new();
        public MiriLia.NsModules.Model.Dl5.Config? config { get; set; }
        public Singlemeasures? singleMeasures { get; set; }
        public Octavemeasures? octaveMeasures { get; set; }
        public Octavemeasures? thirdOctaveMeasures { get; set; }
        public FFTmeasures? FFTMeasures { get; set; }
        /// <summary>Global and report values of the session, one value each.</summary>
        public Singlemeasures? globalMeasures { get; set; }
        public Singlemeasures? reportMeasures { get; set; }
        public SoundSingleMeasureEvent? Events { get; set; }
        public Dictionary<string, SoundThirdOctaveMeasureEvent> ThirdOctaveEvents { get; set; } = new();
        public Dictionary<string, StatisticsEvent> StatisticsEvents { get; set; } = new();
        public Dictionary<string, StatisticsTime> StatisticsTime { get; set; } = new();
        /// <summary>Audio and marker series of the session.</summary>
        public List<Dl5SoundTimeSerie> SoundTimeSeries { get; set; } = new();
        public List<SoundSessionAttachment> Attachments { get; set; } = new();
        /// <summary>Cloud session id and workspace; empty for a local file.</summary>
        public string? id { get; set; }
        public string? WorkspaceId { get; set; }
        public string? Workspace { get; set; }
        /// <summary>IANA zone of the session ("" when the file names none).</summary>
        public string? timezone { get; set; }
        /// <summary>Name of the session, under which its measures are stored.</summary>
        public string? name { get; set; }
        /// <summary>The file the session was read from.</summary>
        public string? File { get; set; }
        public string Application { get; set; } = string.Empty;
        public MiriLia.NsUtility.MeasureType MeasureType { get; set; }
        public string SourcePosition { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// A time series: one config per measure and one value per timestamp.
    /// </summary>
    public class TimeMeasureBase<TConfig, TValue> where TConfig : IMeasureConfig
    {
        public TConfig[] config { get; set; } = [];
        public TValue[] values { get; set; } = [];
    }

    public class Singlemeasures : TimeMeasureBase<SingleMeasureConfig, SingleMeasureValue>
    {
    }

    public class SingleMeasureConfig : IMeasureConfig
    {
        public string measureId { get; set; } = string.Empty;
        /// <summary>Time between two values in milliseconds.</summary>
        public double period { get; set; }
        public string label { get; set; } = string.Empty;
        public string pond { get; set; } = string.Empty;
        public string category { get; set; } = string.Empty;
        public string integration { get; set; } = string.Empty;
        public string parameterClass { get; set; } = string.Empty;
        public string type { get; set; } = string.Empty;
        public string attribute { get; set; } = string.Empty;
        public string classe { get; set; } = string.Empty;
        public int format { get; set; }
        public int size { get; set; }
        public string MeasurementType { get; set; } = string.Empty;
        public string MeasurementStep { get; set; } = string.Empty;
        /// <summary>Cloud ids of the measure, set when it is downloaded.</summary>
        public string CloudMeasureId { get; set; } = string.Empty;
        public string CloudMeasureName { get; set; } = string.Empty;

        public void FromJObject(JObject src)
        {
            measureId = (string?)src[nameof(measureId)] ?? string.Empty;
            label = (string?)src[nameof(label)] ?? string.Empty;
            pond = (string?)src[nameof(pond)] ?? string.Empty;
            category = (string?)src[nameof(category)] ?? string.Empty;
            integration = (string?)src[nameof(integration)] ?? string.Empty;
            parameterClass = (string?)src[nameof(parameterClass)] ?? string.Empty;
            type = (string?)src[nameof(type)] ?? string.Empty;
            period = (double?)src[nameof(period)] ?? 0;
        }
    }

    /// <summary>Configs are the same measure when their ids are.</summary>
    public class SingleMeasureConfigComparer : IEqualityComparer<SingleMeasureConfig>
    {
        public bool Equals(SingleMeasureConfig? x, SingleMeasureConfig? y) => x?.measureId == y?.measureId;

        public int GetHashCode(SingleMeasureConfig obj) => obj.measureId.GetHashCode();
    }

    /// <summary>
    /// A sampled row of single values: its sample index within the recording instead of a timestamp.
    /// </summary>
    public class SingleMeasureSampleValue
    {
        public long sample { get; set; }
        public Dictionary<string, dynamic> data { get; set; } = new();
    }

    /// <summary>
    /// One timestamped row of single values, keyed by measure id.
    /// </summary>
    public class SingleMeasureValue : IMeasureValue
    {
        public long timestamp { get; set; }
        public Dictionary<string, double?> data { get; set; } = new();
    }
}

namespace MiriLia.NsModules.Model.Dl5
{
    /// <summary>
    /// Recording settings as the instrument reports them.
    /// </summary>
    public class Config
    {
        public double samplingPeriod { get; set; }
        public double inputAmplification { get; set; }
        public double profilePeriod { get; set; }
        public double spectrePeriod { get; set; }
        public double integrationTime { get; set; }
        public double backErase { get; set; }
        public double exchangeRate { get; set; }
        public double threshold { get; set; }
        public double overload { get; set; }
        public double L1 { get; set; }
        public double L2 { get; set; }
        public double L3 { get; set; }
    }
}

namespace MiriLia.NsModules.Ns1
{
    public enum StrumentazioneEnum
    {
        NC,
        FONOMETRO,
        PREAMPLIFICATORE,
        MICROFONO,
        // The names the connection's versions give the same places of the chain.
        FonometroOve = FONOMETRO,
        Multiplexer = PREAMPLIFICATORE,
        MicrofonoFonometrico = MICROFONO,
        Sconosciuto = NC,
        Fonometro = FONOMETRO,
        Preamplificatore = PREAMPLIFICATORE,
        Microfono = MICROFONO,
        Analyzer = FONOMETRO,
        Preamplifier = PREAMPLIFICATORE,
        Capsule = MICROFONO,
    }
}

namespace MiriLia.NsModules.Legacy
{
    /// <summary>
    /// Which LAeq,TR report a study uses.
    /// </summary>
    public enum ReportLaeqTrType
    {
        all,
    }
}

namespace MiriLia.RavenDb.Entities
{
    /// <summary>
    /// One instrument of the measurement chain with its model and serial number.
    /// </summary>
    public partial class StrumentoMisurazione
    {
        public MiriLia.NsModules.Ns1.StrumentazioneEnum Strumento { get; set; }
        public string? Model { get; set; }
        public string? SerialNumber { get; set; }
    }
}
