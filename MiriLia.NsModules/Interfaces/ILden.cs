/*
 * Computes an LdenResult from time bands, a measurement and its masks. It takes an
 * IAnalysisSources as an argument instead of holding one.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using System.Collections.Generic;

namespace MiriLia.NsModules.Interfaces;

public interface ILden
{
    LdenResult Lden(IEnumerable<FasciaOraria> fasce,
                    TimeHistory misura,
                    IntervalloDateTime intervalloGenerale,
                    string parameterName,
                    Sorgente s,
                    IAnalysisSources analisiSorgenti,
                    UnitàDiMisura um,
                    List<IntervalloDateTime> maschere);

}
