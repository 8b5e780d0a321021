/*
 * Contract for reverberation quality checks. It has settable limits and coefficients, a B(band,
 * isThird) helper, and eight checks that each return a ReverberationQualityIndexResult.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;

namespace MiriLia.NsModules.Interfaces;

public interface IReverberationQualityIndex
{
    double BandWidthCoefficiente { get; set; }
    double LimiteMaxCurv { get; set; }
    double LimiteMinBkMax { get; set; }
    double LimiteMinBkT20 { get; set; }
    double LimiteMinBT { get; set; }
    double LimiteMinCorr { get; set; }
    double LimitMaxNL { get; set; }
    double LimitMaxSD { get; set; }
    double SdT20Coefficiente1 { get; set; }
    double SdT20Coefficiente2 { get; set; }
    double SdT30Coefficiente1 { get; set; }
    double SdT30Coefficiente2 { get; set; }
    double ThirdBandWidthCoefficciente { get; set; }
    double B(double band, bool isThird);
    ReverberationQualityIndexResult BKMax(double max, double fondo);
    ReverberationQualityIndexResult BKT20(double t20, double fondo);
    /// <summary>
    /// BT, SDT20 and SDT30 share the band and isThird inputs that B also takes.
    /// </summary>
    ReverberationQualityIndexResult BT(double band, bool isThird, double T60);
    ReverberationQualityIndexResult Co(double co);
    ReverberationQualityIndexResult Cu(double T20, double T30);
    /// <summary>
    /// NL takes a parameter named co, as Co does.
    /// </summary>
    ReverberationQualityIndexResult NL(double co);
    /// <summary>
    /// decayCount and posCount both default to 1, so single-decay, single-position callers may omit
    /// them.
    /// </summary>
    ReverberationQualityIndexResult SDT20(double T20, double band, bool isThird, int decayCount = 1, int posCount = 1);
    ReverberationQualityIndexResult SDT30(double T30, double band, bool isThird, int decayCount = 1, int posCount = 1);

}
