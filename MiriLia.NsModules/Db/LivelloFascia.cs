/*
 * Groups a LivelliSorgente level and a FasciaOraria time band with an untyped list of values.
 */
using MiriLia.NsModules;
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;

namespace MiriLia.NsModules.Db;

public class LivelloFascia
{
    public LivelloFascia(LivelliSorgente livello, FasciaOraria fascia, List<object> values)
    {
        Livello = livello;
        Fascia = fascia;
        // Keeps the caller's list by reference, so later changes to it show here.
        Values = values;
    }

    public LivelliSorgente Livello { get; set; }

    public FasciaOraria Fascia { get; set; }

    public List<object> Values;
}
