/*
 * Contract for impulse analysis. FindImpulsi searches a document within mask intervals. The
 * PopolaRipetizioni variants build a TimeHistory from single impulses. GetImpulsiPerFasceOrarie
 * groups them under string keys.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using System.Collections.Generic;

namespace MiriLia.NsModules.Interfaces;

public interface IAnalysisImpulses
{
    ComponentiImpulsive FindImpulsi(Document doc, List<IntervalloDateTime> maschere, Sorgente s = null);
    TimeHistory PopolaRipetizioni(Document doc, List<ImpulsoSingolo> impulsi, Sorgente s, TimeHistory thFast = null);
    TimeHistory PopolaRipetizioni2(Document doc, List<ImpulsoSingolo> impulsi, Sorgente s, TimeHistory thFast = null);

    Dictionary<string, RipeilogoRipetizioni> GetImpulsiPerFasceOrarie(TimeHistory ripetizioni, List<ImpulsoSingolo> impulsi);

    Normativa Normativa { get; set; }
    List<LimitiEPenalitàImpulsi> LimitiEPenalità { get; }
    /// <summary>
    /// Replaces the limits and the Normativa together; LimitiEPenalità has only a getter, so this
    /// method is its sole setter here.
    /// </summary>
    void SetLimitiEPenalità(List<LimitiEPenalitàImpulsi> limiti, Normativa normativa);
}
