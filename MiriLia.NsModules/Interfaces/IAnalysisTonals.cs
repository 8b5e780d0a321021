/*
 * Contract for tonal-component analysis, which searches components, returns a penalty and builds
 * isophonic curves from parameter objects.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;

namespace MiriLia.NsModules.Interfaces;

public interface IAnalysisTonals
{
    /// <summary>
    /// spettroMinimo maps each DateTime to a list of values, and bands is passed alongside it as a
    /// separate list.
    /// </summary>
    ComponentiTonali FindTonali(Dictionary<DateTime, List<double>> spettroMinimo, List<double> bands);
    double GetPenalty(ComponentiTonali tonali);
    double LowFrequency { get; }
    double ValoreSpiccoNormativa { get; }

    ComponentiTonali RicercaTonali(RicercaTonaliParameters pars);
    ComponentiTonali RicercaTonaliSurvey(RicercaTonaliSurveyParameters pars);
    Dictionary<double, double> GetIsofonica(GetIsofonicaParameters pars);
    /// <summary>
    /// Returns a nested map, an outer double key to an inner double-to-double map, built for one
    /// band.
    /// </summary>
    Dictionary<double, Dictionary<double, double>> GetIsofonicheStd(
                double band, Dictionary<double, LpParameters> lpParameters, PhonLevelNormative normativa);

}
