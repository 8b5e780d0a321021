/*
 * Summary of environmental levels for a period: LAeq, LA and LC, the Ki, Kt and Kb values, a
 * part-time bonus, optional impulsive and tonal data, and duration.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;

namespace MiriLia.NsModules.Interfaces;
public class RiepilogoLivelliAmbientali
{
    public double LAeq { get; set; }
    public double LA { get; set; }
    public double LC { get; set; }
    public double Ki { get; set; }
    public double Kt { get; set; }
    public double Kb { get; set; }
    public double BonusTempoParziale { get; set; }
    public ComponentiImpulsive? Impulsi { get; set; }
    public SingolaTonale? Tonale { get; set; }
    public TimeSpan DurataNelPeriodo { get; set; }
}
