/*
 * Computes insulation indexes for a partition from emitting-room, receiving-room and background
 * levels plus reverberation times, and stores them in an IIndexesContainer. InitIndexes configures
 * the analysis object and fills the per-band values of eleven indexes. It then calls
 * GetIndexValues, which builds a reference curve, the single value C and its correction terms for
 * every index with finite data, and these are pushed back as global values. Finally, the container
 * status is set by comparing a snapshot taken before the recalculation with the new indexes.
 */
using MiriLia.NsModules.Interfaces;
using MiriLia.NsUtility;
using MiriLia.NsModules.Db;
using MathNet.Numerics;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriLia.NsModules
{
    public static class InsulationIndexes
    {

        /// <summary>
        /// When partition area, receiving volume or receiving area is not positive, or Lfondo is
        /// empty, only rooms, parameters and bands are set, and the container keeps its previous
        /// indexes and status.
        /// </summary>
        public static void InitIndexes(
            IAnalysisInsulation analisi
            , IIndexesContainer container
            , double[] Lemittente
            , double[] Lricevente
            , double[] Lfondo
            , double[] tempiDiRiverbero
            , double[] bands
            , Room ricevente
            , Room emittente
            , BuildingPartition partition
            , Dictionary<double, InsulationReferenceValues> configReferenceAirborne
            , Dictionary<double, InsulationReferenceValues> configReferenceImpact
            , IndexesParameters parameters)
        {
            analisi.Ricevente = ricevente;
            analisi.Emittente = emittente;

            // Each nullable parameter left unset keeps the value the analysis already provides,
            // while the three thresholds are copied as given.
            analisi.ReferenceFrequency = parameters.ReferenceFrequency ?? analisi.ReferenceFrequency;
            analisi.A0Lvalue = parameters.A0Lvalue ?? analisi.A0L;
            analisi.A0Dvalue = parameters.A0Dvalue ?? analisi.A0D;
            analisi.T0Dvalue = parameters.T0Dvalue ?? analisi.T0D;
            analisi.SogliaDifferenza1 = parameters.SogliaDifferenza1;
            analisi.SogliaDifferenza2 = parameters.SogliaDifferenza2;
            analisi.SogliaDifferenzaMin = parameters.SogliaDifferenzaMin;

            container.Indexes.Bands = bands;

            if (partition.Area > 0
                && ricevente.Volume > 0
                && ricevente.Area > 0
                && Lfondo.Length > 0)
            {
                // The snapshot is taken before any AddValue, so the comparison below can tell
                // whether the recalculation changed anything.
                var oldValues = new IndexesValues(container.Indexes);

                container.Indexes.AddValue(IndexEnum.R, analisi.R(Lemittente, Lricevente, Lfondo, tempiDiRiverbero));
                container.Indexes.AddValue(IndexEnum.Rprimo, analisi.Rprimo(Lemittente, Lricevente, Lfondo, tempiDiRiverbero, partition));
                container.Indexes.AddValue(IndexEnum.DLS2M_N, analisi.Dls_2m_n(Lemittente, Lricevente, Lfondo, tempiDiRiverbero, partition));
                container.Indexes.AddValue(IndexEnum.DLS2M_NT, analisi.Dls_2m_n_T(Lemittente, Lricevente, Lfondo, tempiDiRiverbero));
                container.Indexes.AddValue(IndexEnum.DNE, analisi.Dne(Lemittente, Lricevente, Lfondo, tempiDiRiverbero));
                container.Indexes.AddValue(IndexEnum.DNT, analisi.DnT(Lemittente, Lricevente, Lfondo, tempiDiRiverbero));
                container.Indexes.AddValue(IndexEnum.LN, analisi.Ln(Lricevente, Lfondo, tempiDiRiverbero, partition));
                container.Indexes.AddValue(IndexEnum.LprimoN, analisi.Lprimo_n(Lricevente, Lfondo, tempiDiRiverbero));
                container.Indexes.AddValue(IndexEnum.LprimoNT, analisi.Lprimo_nT(Lricevente, Lfondo, tempiDiRiverbero, partition));
                container.Indexes.AddValue(IndexEnum.RPrimo45, analisi.Rprimo45(Lemittente, Lricevente, Lfondo, tempiDiRiverbero, partition));
                container.Indexes.AddValue(IndexEnum.RPrimoTRS, analisi.Rprimo_trs(Lemittente, Lricevente, Lfondo, tempiDiRiverbero, partition));

                // GetIndexValues reads back the per-band values just added, so it must run after
                // them.
                var values = GetIndexValues(analisi, configReferenceAirborne, configReferenceImpact, container, bands);

                // An empty result, meaning no index has finite values, leaves the global values as
                // they were.
                if (values?.Count > 0)
                {
                    container.Indexes.SetGlobalValues(IndexEnum.R, values);
                    container.Indexes.SetGlobalValues(IndexEnum.DLS2M_NT, values);
                    container.Indexes.SetGlobalValues(IndexEnum.DLS2M_N, values);
                    container.Indexes.SetGlobalValues(IndexEnum.Rprimo, values);
                    container.Indexes.SetGlobalValues(IndexEnum.DNE, values);
                    container.Indexes.SetGlobalValues(IndexEnum.DNT, values);
                    container.Indexes.SetGlobalValues(IndexEnum.LN, values);
                    container.Indexes.SetGlobalValues(IndexEnum.LprimoN, values);
                    container.Indexes.SetGlobalValues(IndexEnum.LprimoNT, values);
                    container.Indexes.SetGlobalValues(IndexEnum.RPrimo45, values);
                    container.Indexes.SetGlobalValues(IndexEnum.RPrimoTRS, values);
                }

                // The status becomes SAVED only when nothing changed and no earlier recalculation
                // is still pending. Once INDEXES_RECALCULATED is set, an unchanged rerun keeps it.
                container.Status = oldValues.CompareTo(container.Indexes) == 0 && container.Status != ModifyStatus.INDEXES_RECALCULATED
                    ? ModifyStatus.SAVED : ModifyStatus.INDEXES_RECALCULATED;
            }
        }




        /// <summary>
        /// Returns one entry per index whose band values contain at least one finite number,
        /// holding a nine-element array, the reference curve and the neqC output of ReferencePlot.
        /// Indexes without such data are absent, so the result may be empty.
        /// </summary>
        public static Dictionary<IndexEnum, (double[] valueC, Dictionary<double, double> referenceCurve, double neqC)> GetIndexValues(
            IAnalysisInsulation analisi
            , Dictionary<double, InsulationReferenceValues> configReferenceAirborne
            , Dictionary<double, InsulationReferenceValues> configReferenceImpact
            , IIndexesContainer partition
            , double[] bands)
        {
            // Every IndexEnum value is processed, not only the eleven that InitIndexes fills;
            // indexes without data are dropped by the check below.
            var listIndexes = Enum.GetValuesAsUnderlyingType(typeof(IndexEnum)).AsQueryable().Cast<IndexEnum>().ToList();

            var values = new Dictionary<IndexEnum, (double[] valueC, Dictionary<double, double> referenceCurve, double neqC)>();
            foreach (var index in listIndexes)
            {
                var Rw_C = new Dictionary<double, double>();

                Rw_C = Facility.GetValuesWithBands(bands, partition.Indexes.GetValue(index));

                // Skips indexes with no band values, or with only NaN or infinite ones.
                if (Rw_C?.Count > 0 && Rw_C.Any(i => Precision.IsFinite(i.Value)))
                {
                    // Impact indexes use the impact reference table, and all others use the
                    // airborne one.
                    var reference = index.ToNoiseType() == NoiseType.IMPACT ? configReferenceImpact : configReferenceAirborne;
                    // More than five bands counts as third-octave data: a 16-band array sets
                    // isThird, while a 5-band array does not.
                    bool isThird = bands.Length > 5, exact = false, WithFrequencyRange = false, isImpatto = index.ToNoiseType() == NoiseType.IMPACT;

                    double neqC = 0;
                    var referenceCurve = analisi.ReferencePlot(out neqC, Rw_C, reference, isThird, 32, isImpatto);
                    // C is the reference curve's value at ReferenceFrequency; if the curve lacks
                    // that key, the dictionary indexer throws KeyNotFoundException.
                    var C = referenceCurve[analisi.ReferenceFrequency];
                    var c1 = analisi.C1(C, Rw_C, reference, isThird, WithFrequencyRange, exact);
                    var c2 = analisi.C2(C, Rw_C, reference, isThird, WithFrequencyRange, exact);

                    double c1_50_3150 = double.NaN;
                    double c2_50_3150 = double.NaN;
                    // At most one of the three extended pairs is computed, chosen by the presence
                    // of keys 50 and 5000. Key 50 alone selects the 50-3150 pair, both keys select
                    // 50-5000, and 5000 alone selects the last pair. The others stay NaN, and with
                    // neither key all six are NaN.
                    if (Rw_C.ContainsKey(50) && !Rw_C.ContainsKey(5000))
                    {
                        c1_50_3150 = analisi.C1(C, Rw_C, reference, isThird, true, exact);
                        c2_50_3150 = analisi.C2(C, Rw_C, reference, isThird, true, exact);
                    }

                    double c1_50_5000 = double.NaN;
                    double c2_50_5000 = double.NaN;
                    if (Rw_C.ContainsKey(50) && Rw_C.ContainsKey(5000))
                    {
                        c1_50_5000 = analisi.C1(C, Rw_C, reference, isThird, true, true);
                        c2_50_5000 = analisi.C2(C, Rw_C, reference, isThird, true, true);
                    }

                    double c1_5000 = double.NaN;
                    double c2_5000 = double.NaN;
                    if (!Rw_C.ContainsKey(50) && Rw_C.ContainsKey(5000))
                    {
                        c1_5000 = analisi.C1(C, Rw_C, reference, isThird, false, true);
                        c2_5000 = analisi.C2(C, Rw_C, reference, isThird, false, true);
                    }


                    // The array order is fixed: C, c1, c2, then the 50-3150, 50-5000 and 5000
                    // pairs, so positions 3 to 8 may hold NaN.
                    values.Add(index, (valueC: new[] { C
                        , c1
                        , c2
                        , c1_50_3150
                        , c2_50_3150
                        , c1_50_5000
                        , c2_50_5000
                        , c1_5000
                        , c2_5000
                    }, referenceCurve: referenceCurve
                    , neqC: neqC));
                }
            }

            return values;
        }
    }
}
