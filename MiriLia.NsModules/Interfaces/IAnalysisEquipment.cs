/*
 * Contract for equipment-noise calculations, with settable T0 and A0 values, an EngineeringMethod
 * switch and two weighting tables keyed by double. It declares six max-level families (LASmax,
 * LAFmax, LAeqmax, LCSmax, LCFmax, LCeqmax), and each comes in three forms. The plain form takes L
 * and fondo as maps from a double key to an array. The _nT form adds a per-key map T. The _n form
 * adds T and a scalar V. StdAvgSpl and NormAvgSpl follow the same split on a single v2 value.
 */
using System.Collections.Generic;

namespace MiriLia.NsModules.Interfaces;

public interface IAnalysisEquipment
{
    double T0 { get; set; }
    double A0 { get; set; }
    bool EngineeringMethod { get; set; }
    Dictionary<double, double> PonderazioneA { get; set; }
    Dictionary<double, double> PonderazioneC { get; set; }
    /// <summary>
    /// L and fondo share the same key and value types, and this signature sets no rule on matching
    /// keys or array lengths between them.
    /// </summary>
    double LASmax(Dictionary<double, double[]> L, Dictionary<double, double[]> fondo);
    double LASmax_nT( Dictionary<double, double[]> L, Dictionary<double, double[]> fondo, Dictionary<double, double> T);
    double LASmax_n( Dictionary<double, double[]> L, Dictionary<double, double[]> fondo, Dictionary<double, double> T, double V);
    double LAFmax(Dictionary<double, double[]> L, Dictionary<double, double[]> fondo);
    double LAFmax_nT( Dictionary<double, double[]> L, Dictionary<double, double[]> fondo, Dictionary<double, double> T);
    double LAFmax_n( Dictionary<double, double[]> L, Dictionary<double, double[]> fondo, Dictionary<double, double> T, double V);
    double LAeqmax(Dictionary<double, double[]> L, Dictionary<double, double[]> fondo);
    double LAeqmax_nT( Dictionary<double, double[]> L, Dictionary<double, double[]> fondo, Dictionary<double, double> T);
    double LAeqmax_n( Dictionary<double, double[]> L, Dictionary<double, double[]> fondo, Dictionary<double, double> T, double V);
    double LCSmax(Dictionary<double, double[]> L, Dictionary<double, double[]> fondo);
    double LCSmax_nT( Dictionary<double, double[]> L, Dictionary<double, double[]> fondo, Dictionary<double, double> T);
    double LCSmax_n( Dictionary<double, double[]> L, Dictionary<double, double[]> fondo, Dictionary<double, double> T, double V);
    double LCFmax(Dictionary<double, double[]> L, Dictionary<double, double[]> fondo);
    double LCFmax_nT( Dictionary<double, double[]> L, Dictionary<double, double[]> fondo, Dictionary<double, double> T);
    double LCFmax_n( Dictionary<double, double[]> L, Dictionary<double, double[]> fondo, Dictionary<double, double> T, double V);
    double LCeqmax(Dictionary<double, double[]> L, Dictionary<double, double[]> fondo);
    double LCeqmax_nT( Dictionary<double, double[]> L, Dictionary<double, double[]> fondo, Dictionary<double, double> T);
    double LCeqmax_n( Dictionary<double, double[]> L, Dictionary<double, double[]> fondo, Dictionary<double, double> T, double V);
    /// <summary>
    /// NormAvgSpl differs from StdAvgSpl only by the extra V, just as each _n form differs from its
    /// _nT form.
    /// </summary>
    double StdAvgSpl(double v2, double T);
    double NormAvgSpl(double v2, double T, double V);

}
