/*
 * SettoriDecadimento names sectors of a decay curve, with the numeric values shown beside each
 * member. Adding a member in the middle shifts those values. StatisticType lists the statistic
 * kinds that can be chosen.
 */
using MiriLia.NsModules.Db;
using Newtonsoft.Json;

namespace MiriLia.NsModules.Db
{
    public enum SettoriDecadimento
    {
        None,       // 0
        Fondo,      // 1
        Plateau,    // 2
        EDT,        // 3
        T10,        // 4
        T20,        // 5
        T30,        // 6
        T60,        // 7
        Tmax,       // 8
        Fondo2      // 9
    }

    public enum StatisticType
    {
        DistribuzioneProbabilità,
        ProbabilitàCumulativa,
        LivelliPercentili,
        DistribuzioneTemporale,
        StatisticaSpettrale,
        StatisticaSpettralePerPeriodo,
        PercentiliPerBanda
    }
}
