/*
 * Holds parameter sets for level calculations. A positional record has trailing options that
 * default to false or null. A mutable class for the ambient-level calculation has a constructor
 * that fills every property except DurataNelPeriodo.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace MiriLia.NsModules.Interfaces
{
    public record SetLivelliParameters(Sorgente s, string parameterName, string parameter, double periodo, UnitàDiMisura um, List<IntervalloDateTime> maschere,
        List<double>? bands = null,
        List<FasciaOraria>? fasce = null,
        bool unisciIntervalli = false,
        TimeSpan? durataCalcolo = null,
        TimeHistory? loadedSerie = null,
        bool enableLeq = false,
        List<double>? percentili = null);

    public class CalcolaLivelloAmbientaleParameters
    {
        public Sorgente Sorgente { get; set; } 
        public MeasureDoc Md { get; set; } 
        public FasciaOraria Fo { get; set; } 
        public TimeSpan DurataSorgente { get; set; } 
        public List<IntervalloDateTime> Maschere { get; set; } 
        public TimeSpan? DurataMisura { get; set; } 
        public bool UnisciIntervalli { get; set; } 
        public TimeHistory LoadedSerie { get; set; } 
        /// <summary>
        /// The constructor does not set this, so it stays TimeSpan.Zero until a caller assigns it.
        /// </summary>
        public TimeSpan DurataNelPeriodo { get; set; } 
        /// <summary>
        /// The constructor replaces this empty-list initializer, so Percentili is null when null is
        /// passed in.
        /// </summary>
        public List<double>? Percentili { get; set; } = new();

        public CalcolaLivelloAmbientaleParameters(Sorgente sorgente, MeasureDoc md, FasciaOraria fo, TimeSpan durataSorgente,
                                                  List<IntervalloDateTime> maschere, TimeSpan? durataMisura, bool unisciIntervalli,
                                                  TimeHistory loadedSerie, List<double>? percentili)
        {
            Sorgente = sorgente;
            Md = md;
            Fo = fo;
            DurataSorgente = durataSorgente;
            // Maschere keeps the caller's list itself, while Percentili is copied with ToList, so
            // later edits to the caller's percentile list do not reach this object.
            Maschere = maschere;
            DurataMisura = durataMisura;
            UnisciIntervalli = unisciIntervalli;
            LoadedSerie = loadedSerie;
            Percentili = percentili?.ToList();
        }
    }
}
