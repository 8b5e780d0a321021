using MiriLia.NsUtility;
using Newtonsoft.Json;

namespace MiriLia.NsModules.Db;

public class StatisticParameters
{
    public StatisticParameters()
    {
    }

    /// <summary>
    /// Copy constructor: only Percentili gets a new list; every other reference, such as
    /// SorgentiId, Sorgenti, TimeHistories and Maschere, is shared with the source, so changing
    /// their contents affects both objects.
    /// </summary>
    public StatisticParameters(StatisticParameters src)
    {
        Sorgenti = src.Sorgenti;
        SorgentiId = src.SorgentiId;
        Bande = src.Bande;
        ClassRange = src.ClassRange;
        IdMisura = src.IdMisura;
        Maschere = src.Maschere;
        MisuraSpettroId = src.MisuraSpettroId;
        NomeMisura = src.NomeMisura;
        NomeParametro = src.NomeParametro;
        // Stays null if the source's Percentili is null, since the parameterless constructor never
        // sets it.
        Percentili = src.Percentili?.ToList()!;
        TimeHistories = src.TimeHistories;
        TimeRange = src.TimeRange;
    }

    private List<string> _sorgentiId = new();

    /// <summary>
    /// Lista delle sorgenti da considerare nel calcolo
    /// </summary>
    public List<string> SorgentiId
    {
        get { return _sorgentiId; }
        set{ _sorgentiId = value; }
    }

    /// <summary>
    /// Nome del parametro del quelel trattare
    /// </summary>
    public string? NomeParametro { get; set; }

    /// <summary>
    /// Identificativo della misura contenente le sorgenti e i parametri trattati
    /// </summary>
    public string? IdMisura { get; set; }

    /// <summary>
    /// Nel caso in cui nella statistica mi sia un 'distribuzione il decorare stabilisce l'intervallo di ogni classe in relazione
    /// al valore massimo
    /// </summary>
    public decimal ClassRange { get; set; }

    /// <summary>
    /// Nome della misura da considerare
    /// </summary>
    public string? NomeMisura { get; set; }

    /// <summary>
    /// Lista delle sorgenti contenute nella misura, semi caricate da database
    /// </summary>
    [JsonIgnore]
    public List<Sorgente>? Sorgenti { get; set; }

    /// <summary>
    /// Lista dei percentili da considerare nel calcolo
    /// </summary>
    public List<double> Percentili { get; set; }

    /// <summary>
    /// Lunghezza dell'evento nel caso di dl5 (durate mascherate)
    /// </summary>
    public TimeSpan? TimeRange { get; set; }

    /// <summary>
    /// Insieme delle timeseries già caricate da database.
    /// Questo campo permette di evitare di caricare più volte da db la stessa timeseries
    /// </summary>
    [JsonIgnore]
    public List<TimeHistory>? TimeHistories { get; set; }

    /// <summary>
    /// Insieme dei timestamp che definisono le mascherature sui dati se presenti
    /// </summary>
    [JsonIgnore]
    public List<IntervalloDateTime>? Maschere { get; set; }

    /// <summary>
    /// Banda di frequenza nel caso di misure spettro
    /// </summary>
    [JsonIgnore]
    public List<double>? Bande { get; set; }

    /// <summary>
    /// ID del documento dello spettro
    /// </summary>
    [JsonIgnore]
    public string? MisuraSpettroId { get; set; }

    /// <summary>
    /// Carico le timeseries dal server
    /// </summary>
    public bool LoadTimeHistories()
    {
        bool result = !String.IsNullOrEmpty(IdMisura) && !String.IsNullOrEmpty(NomeParametro);

        if(result)
        {
            if(!(TimeHistories?.Count > 0))
            {
                // Both a null and an empty list are replaced, and the new list holds only the
                // single history for this measure and parameter.
                TimeHistories = new();

                TimeHistories.Add(TimeSerie.GetTimeHistoryByDocId4(IdMisura, NomeParametro, 0, false));
            }
        }
        return result;
    }
}
