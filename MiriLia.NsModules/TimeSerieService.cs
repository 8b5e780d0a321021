/*
 * Exposes the static TimeSerie.GetTimeHistoryByDocId4 lookup through the ITimeSerieService
 * interface, passing every argument through unchanged.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;

public class TimeSerieService : ITimeSerieService
{
    public TimeHistory GetTimeHistoryByDocId4(string docId, string nameSerie, double period, bool octave = false)
    {
        return TimeSerie.GetTimeHistoryByDocId4(docId, nameSerie, period, octave);
    }
}
