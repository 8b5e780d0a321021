/*
 * Positional record carrying bands, picco, band, double-keyed LpParameters and a
 * PhonLevelNormative as a single value.
 */
using MiriLia.NsUtility;

namespace MiriLia.NsModules.Interfaces;

public record GetIsofonicaParameters(
    List<double> bands,
    double picco,
    double band,
    Dictionary<double, LpParameters> lpParameters,
    PhonLevelNormative normativa);
