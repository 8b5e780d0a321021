/*
 * Defines the enumerations shared by the Db models: modules, graph scale, statistic kinds, impulse
 * error codes, and source levels with the value type each one carries. It also covers cursor
 * orientation, decay kinds and sectors, source kinds, units, day phases, notification kinds and
 * document status.
 */
using MiriLia.NsModules;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

// DBAnalyze ignore

namespace MiriLia.NsModules.Db
{
    /// <summary>
    /// Environment (3) equals Ns5 | Ns2A, and Isolation has the same value 4 as Ns3, so a value of
    /// 4 cannot tell Ns3 and Isolation apart. All is 1 | 2 | 4 = 7, so HasFlag reports every member
    /// as set for All.
    /// </summary>
    [Flags]
    public enum Modules : int
    {
        Ns5 = 1,
        Ns2A = 2,
        Environment = 3,
        Ns3 = 4,
        Isolation = 4,
        All = Ns5 | Ns2A | Ns3
    }

    /// <summary>
    /// Enumerazione utilizzata per individuare il tipo di scala grafica da utilizzare.
    /// </summary>
    public enum ScalaGrafica
    {
        /// <summary>
        /// Log is 0 and Lin is 1. Vista defaults to Lin.
        /// </summary>
        Log,
        Lin
    }

    /// <summary>
    /// Enumerazione che tipizza la granularità della statistica effettuata.
    /// </summary>
    public enum StatisticType
    {
        DistribuzioneProbabilità = 0,
        ProbabilitàCumulativa = 1,
        LivelliPercentili = 2,
        DistribuzioneTemporale = 3,
        StatisticaSpettrale = 4,
        StatisticaSpettralePerPeriodo = 5,
        PercentiliPerBanda = 6,
    }

    /// <summary>
    /// Codici di errore dati negli impulsi.
    /// </summary>
    public enum ImpulsiErrorCode
    {
        None = 0,
        /// <summary>
        /// Error codes start at 1000, and None (0) means no error.
        /// </summary>
        ProfiloFastNotFound = 1000,
        ProfiloSlowNotFound = 1001,
        ProfiloImpulseNotFound = 1002,
    }

    /// <summary>
    /// Used by the attribute of the same name on each LivelliSorgente member to state the kind of
    /// value that level carries. For example, TimeMax is a Date, Durata a TimeSpan and Percentili a
    /// DoubleArray.
    /// </summary>
    public enum TypeLivelliSorgente
    {
        Date = 0,
        TimeSpan = 1,
        Double = 2,
        Int = 3,
        DoubleArray = 4
    }
    public enum LivelliSorgente : int
    {
        [TypeLivelliSorgente(TypeLivelliSorgente.Double)]
        Leq = 0,
        [TypeLivelliSorgente(TypeLivelliSorgente.Double)]
        Max = 1,
        [TypeLivelliSorgente(TypeLivelliSorgente.Date)]
        TimeMax = 2,
        [TypeLivelliSorgente(TypeLivelliSorgente.Double)]
        Min = 3,
        [TypeLivelliSorgente(TypeLivelliSorgente.Date)]
        TimeMin = 4,
        [TypeLivelliSorgente(TypeLivelliSorgente.Int)]
        Ripetizioni = 5,
        [TypeLivelliSorgente(TypeLivelliSorgente.TimeSpan)]
        Durata = 6,
        [TypeLivelliSorgente(TypeLivelliSorgente.Double)]
        Sel = 7,
        [TypeLivelliSorgente(TypeLivelliSorgente.Double)]
        LeqSpalmato = 8,
        [TypeLivelliSorgente(TypeLivelliSorgente.Double)]
        SelSpalmato = 9,
        [TypeLivelliSorgente(TypeLivelliSorgente.Int)]
        NumCampioni = 10,
        [TypeLivelliSorgente(TypeLivelliSorgente.TimeSpan)]
        DurataAttivazione = 11,
        [TypeLivelliSorgente(TypeLivelliSorgente.DoubleArray)]
        Percentili = 12
    }

    public enum CursorType
    {
        /// <summary>
        /// Vista splits its cursors by this value. The first two Vertical ones bound the interval
        /// returned by IntervalloCursori.
        /// </summary>
        Horizontal,
        Vertical
    }

    /// <summary>
    /// Enumerazione di <see cref="DecayType"/> viene utilizzata per tenere strutturate le tipologie di decadimento del campione.
    /// </summary>
    public enum DecayType
    {
        None,
        Source,
        Impulse,
        Mixed
    }


    /// <summary>
    /// Enumerazione di <see cref="SorgenteType"/> viene utilizzata per tenere strutturati i tipi di sorgenti presenti in archivio.
    /// </summary>
    public enum SorgenteType
    {
        Standard,
        Statutaria,
        Temporale
    }

    /// <summary>
    /// I settori di decadimento.
    /// </summary>
    public enum SettoriDecadimento
    {
        /// <summary>
        /// The numbers are explicit, so Fondo2 takes 9 while the other sectors keep 0 to 8.
        /// </summary>
        None = 0,
        Fondo = 1,
        Plateau = 2,
        EDT = 3,
        T10 = 4,
        T20 = 5,
        T30 = 6,
        T60 = 7,
        Tmax = 8,
        Fondo2 = 9
    }
    /// <summary>
    /// Enumerazione di <see cref="UnitàDiMisura"/> viene utilizzata per tenere strutturati le tipologie di unità di misura per le visualizzazioni dei valori. 
    /// </summary>
    public enum UnitàDiMisura
    {
        /// <summary>
        /// dB is 0 and is the default unit in Vista.
        /// </summary>
        dB,
        Pa
    }

    public enum FaseGiornaliera
    {
        Manuale = 0,
        Giorno = 1,
        Notte = 2
    }

    public enum NotificationType
    {
        Info,
        Warning,
        HtmlWarning,
        Error,
        Download
    }

    public enum DocumentStatus
    {
        /// <summary>
        /// Valid is 0, so an unset DocumentStatus reads as Valid.
        /// </summary>
        Valid,
        Duplicate,
        Empty
    }
}
