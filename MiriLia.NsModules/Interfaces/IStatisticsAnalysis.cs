/*
 * Contract for statistical analysis on a source within a document. ProbabilitàCumulativa takes a
 * prior result dp and CalcoloPercentili takes a result pc, so one call's AnalisiStatisticaResult
 * can feed the next.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;


namespace MiriLia.NsModules.Interfaces;




public interface IStatisticsAnalysis
{
    /// <summary>
    /// classiUtili defaults to null when no class interval is supplied.
    /// </summary>
    AnalisiStatisticaResult DistribuzioneProbabilità(StatisticParameters pars, Sorgente s, string documentId,
                        Intervallo<decimal> classiUtili = null);
    AnalisiStatisticaResult DistribuzioneProbabilitàTemporale(StatisticParameters pars,
                        Sorgente s, string misuraName, string documentId);
    AnalisiStatisticaResult ProbabilitàCumulativa(AnalisiStatisticaResult dp, Sorgente s, string documentId);
    AnalisiStatisticaResult CalcoloPercentili(StatisticParameters pars, AnalisiStatisticaResult pc, Sorgente s, string documentId);
    double[] CalcolaPercentiliPerBanda(StatisticParameters par, OctaveMeasureDoc omd, TimeHistory thLoaded, Sorgente s, double banda, string docId, UnitàDiMisura um);
    /// <summary>
    /// Works on a raw values array with a decimal class range, needing no Sorgente or document id.
    /// </summary>
    double SingoloPercentile(decimal classRange, double level, double[] values);
    double DensitàProbabilità(AnalisiStatisticaResult distribuzione, Intervallo<double> range);
    AnalisiStatisticaResult SpectralStatisticPerPeriod(StatisticParameters par, Sorgente s, string analisiName, string docId, 
                                                        OctaveMeasureDoc omd, UnitàDiMisura um);
}
