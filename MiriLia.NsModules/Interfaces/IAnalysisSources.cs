/*
 * Contract for source analysis: it builds a Sorgente for a document, sets levels, and computes
 * ambient and corrected levels from parameter objects.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using System;
using System.Collections.Generic;

namespace MiriLia.NsModules.Interfaces;

public interface IAnalysisSources
{
    string LeqLabel(string parameter);
    Sorgente GetSources(string docId, SourceParameters pars);
    TimeSpan SetLivelli(SetLivelliParameters par);

    double CalcolaLivelloAmbientale(CalcolaLivelloAmbientaleParameters pars);

    RiepilogoLivelliAmbientali CalcolaLivelloCorretto(CalcolaLivelloCorrettoParameters pars);
    /// <summary>
    /// Values come back as object keyed by LivelliSorgente, so callers must cast each entry.
    /// </summary>
    Dictionary<LivelliSorgente, object> GetLivelliPerIntervallo(IntervalloDateTime intervallo, TimeHistory misuraIntera);
}
