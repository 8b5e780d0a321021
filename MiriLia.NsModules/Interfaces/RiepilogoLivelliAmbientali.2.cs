/*
 * Plain data holder for one summary: level values, correction terms, impulsive and tonal
 * components, and the duration within the period.
 */
using MiriLia.NsModules.Db;
using System;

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
    public ComponentiImpulsive Impulsi { get; set; }
    public SingolaTonale Tonale { get; set; }
    public TimeSpan DurataNelPeriodo { get; set; }
}
