/*
 * Contract for insulation indices that are computed from double arrays: Lemittente, Lricevente,
 * Lfondo and tempiDiRiverbero, with a BuildingPartition for several of them. Each _Oct method
 * except Dls_2m_n_T_Oct and Dls_2m_n_Oct takes only thirdValues, the array produced by its paired
 * method. Those two Dls_2m_n _Oct methods take the full inputs again. Room pair, reference values
 * and three settable difference thresholds sit beside the methods. ReferencePlot, C1 and C2
 * compare an index map against reference values per key.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using System.Collections.Generic;

namespace MiriLia.NsModules.Interfaces;

public interface IAnalysisInsulation
{
    /// <summary>
    /// These three have getters only, while the A0Lvalue, A0Dvalue and T0Dvalue properties below
    /// are settable.
    /// </summary>
    double A0L { get; }
    double A0D { get; }
    double T0D { get; }
    double ReferenceFrequency { get; set; }
    double A0Lvalue { get; set; }
    double A0Dvalue { get; set; }
    double T0Dvalue { get; set; }

    Room Ricevente { get; set; }
    Room Emittente { get; set; }
    /// <summary>
    /// SogliaDifferenza1, SogliaDifferenza2 and SogliaDifferenzaMin are the settable thresholds
    /// next to the boolean check VerificaSogliaDifferenza.
    /// </summary>
    double SogliaDifferenza1 { get; set; }
    double SogliaDifferenza2 { get; set; }
    double SogliaDifferenzaMin { get; set; }

    /// <summary>
    /// Compares only the Lricevente and Lfondo arrays and returns a single bool for the whole
    /// array.
    /// </summary>
    bool VerificaSogliaDifferenza(double[] Lricevente, double[] Lfondo);
    /// <summary>
    /// Uses only the reverberation times, the same tempiDiRiverbero array that the index methods
    /// take.
    /// </summary>
    double[] AreaAssorbimentoEquivalente(double[] tempiDiRiverbero);
    double[] R(double[] Lemittente, double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero);
    double[] Dne(double[] Lemittente, double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero);
    double[] Rprimo(double[] Lemittente, double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero, BuildingPartition partition);
    double[] Rprimo_Oct(double[] thirdValues);
    double[] Rprimo45(double[] Lemittente, double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero, BuildingPartition partition);
    double[] Rprimo45_Oct(double[] thirdValues);
    /// <summary>
    /// Rprimo_trs has no _Oct counterpart, unlike Rprimo and Rprimo45.
    /// </summary>
    double[] Rprimo_trs(double[] Lemittente, double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero, BuildingPartition partition);
    double[] Dn(double[] Lemittente, double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero);
    double[] DnT(double[] Lemittente, double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero);
    double[] DnT_Oct(double[] thirdValues);
    double[] Dls_2m_n_T(double[] Lemittente, double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero);
    double[] Dls_2m_n_T_Oct(double[] Lemittente, double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero);
    double[] Dls_2m_n(double[] Lemittente, double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero, BuildingPartition partition);
    double[] Dls_2m_n_Oct(double[] Lemittente, double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero, BuildingPartition partition);
    double[] Ln(double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero, BuildingPartition partition);
    double[] Lprimo_n(double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero);
    double[] Lprimo_n_Oct(double[] thirdValues);
    double[] Lprimo_nT(double[] Lricevente, double[] Lfondo, double[] tempiDiRiverbero, BuildingPartition partition);
    double[] Lprimo_nT_Oct(double[] thirdValues);

    /// <summary>
    /// Returns a map keyed like index and reports sommaSfavorevoli through the out parameter;
    /// maxScostamento defaults to 32 and sfavorevoleSeEccede defaults to false.
    /// </summary>
    Dictionary<double, double> ReferencePlot(out double sommaSfavorevoli,
                                         Dictionary<double, double> index,
                                         Dictionary<double, InsulationReferenceValues> reference,
                                         bool isThird,
                                         double maxScostamento = 32,
                                         bool sfavorevoleSeEccede = false);
    /// <summary>
    /// C1 and C2 return an int from a single value Xw together with the per-key map X. C50, C5000
    /// and isCalpestio all default to false.
    /// </summary>
    int C1(double Xw, Dictionary<double, double> X, Dictionary<double, InsulationReferenceValues> reference, bool isThird, bool C50 = false, bool C5000 = false, bool isCalpestio = false);
    int C2(double Xw, Dictionary<double, double> X, Dictionary<double, InsulationReferenceValues> reference, bool isThird, bool C50 = false, bool C5000 = false, bool isCalpestio = false);

}
