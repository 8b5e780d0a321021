using MiriLia.NsUtility;
using Raven.Client.Documents.Session.TimeSeries;

namespace MiriLia.NsModules.Db;

/// <summary>
/// Attribute that binds a member to a TypeLivelliSorgente value, so code reading it can pick chart
/// limits, axis labels and legend label for that level type.
/// </summary>
public class TypeLivelliSorgenteAttribute : Attribute
{
    /// <summary>
    /// Tipologia del dato memorizzato sul database.
    /// In base al valore vengono definiti i limiti minimi e massimi del grafico, le label degli assi e la label della legenda
    /// </summary>
    public TypeLivelliSorgente TypeLivello { get; set; }

    public TypeLivelliSorgenteAttribute(TypeLivelliSorgente typeLivello)
    {
        TypeLivello = typeLivello;
    }
}

/// <summary>
/// Cache of series loaded from the server; Values and Intervalli are parallel lists, so entry i of
/// Intervalli is the time window of entry i of Values.
/// </summary>
public class TimeSerieCache
{
    /// <summary>
    /// Lista delle Timeseries caricate dal server
    /// </summary>
    public List<TimeSeriesEntry[]>? Values { get; set; }

    /// <summary>
    /// Lista dei timestamp di inizio e fine per ogni Timeseries caricata dal server.
    /// L'array Intervalli avrà lo stesso numero di elementi dell'array Values
    /// </summary>
    public List<IntervalloDateTime>? Intervalli { get; set; }

    /// <summary>
    /// Lista delle fasce orarie caricate dal server in base ai timestamp indicati inella lista Intervalli
    /// </summary>
    public List<FasciaOraria>? Fasce { get; set; }
}
