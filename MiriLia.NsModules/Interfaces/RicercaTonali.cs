/*
 * Defines two positional records, each bundling the arguments of one call into a single value; the
 * first holds a Sorgente object, the second only a sorgenteId string.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;

namespace MiriLia.NsModules.Interfaces;

public record RicercaTonaliParameters(
    TimeHistory spettroDeiMinimiFiltrato,
    TimeHistory spettroDeiMinimi,
    List<double> bands,
    TimeSpan durata,
    double durataSorgente,
    Normativa normativa,
    Dictionary<double, LpParameters> lpParameters,
    Sorgente sorgente,
    string documentId,
    bool avanti = false);

/// <summary>
/// Holds three Intervallo ranges, each followed by its own threshold.
/// </summary>
public record RicercaTonaliSurveyParameters(
    TimeHistory spettro,
    List<double> bands,
    Intervallo<double> lowFrequency,
    double lowFrequencyThreshold,
    Intervallo<double> mediumFrequency,
    double mediumFrequencyThreshold,
    Intervallo<double> highFrequency,
    double highFrequencyThreshold,
    string sorgenteId,
    string documentId);
