using MiriLia.NsUtility;
using Newtonsoft.Json;

// DBAnalyze ignore
public interface ITimeSerieService
{
    /// <summary>
    /// Metodo per ottenere una TimeHistory relativa a un particolare documento con ID specificato
    /// </summary>
    /// <param name="docId">L'ID del documento a cui fare riferimento</param>
    /// <param name="nameSerie">Il nome della serie di tempo relative allo store specifico inserita nell'evento di misura</param>
    /// <param name="period">Il periodo di aggregazione della serie temporale</param>
    /// <param name="octave">Settaggio della ripartizione di banda della time history</param>
    /// <returns>La TimeHistory richiesta</returns>
    TimeHistory GetTimeHistoryByDocId4(string docId, string nameSerie, double period, bool octave = false);
}
