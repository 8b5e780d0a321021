/*
 * Bundles the inputs for computing a corrected level for one source under a given regulation,
 * territorial class and time band, with masked intervals.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using System;
using System.Collections.Generic;

namespace MiriLia.NsModules.Interfaces
{
    public record CalcolaLivelloCorrettoParameters(Sorgente s, MeasureDoc md,
                              FasciaOraria fo,
                              TimeSpan durataSorgente,
                              bool bonusTempoParziale,
                              Normativa normativa,
                              ClasseTerritoriale classeTerritoriale,
                              List<IntervalloDateTime> maschere,
                              bool unisciIntervalli = false,
                              TimeSpan? durataMisura = null,
                              TimeHistory? loadedSerie = null,
                              List<double>? percentili = null);
}
