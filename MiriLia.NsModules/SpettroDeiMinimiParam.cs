/*
 * Parameter objects for the minimum sonogram and the peak filter; the assembly attribute lets the
 * MiriLia.NsAnalysis.Tests assembly use internal members.
 */
using System.Runtime.CompilerServices;
using MiriLia.NsUtility;
using MiriLia.NsModules.Db;

[assembly: InternalsVisibleTo("MiriLia.NsAnalysis.Tests")]

namespace MiriLia.NsModules
{
    public class SpettroDeiMinimiParam
    {
        public TimeHistory Serie { get; set; }
        public List<IntervalloDateTime> Intervalli { get; set; }
        public OctaveMeasureDoc Omc { get; set; }
        /// <summary>
        /// Window length, divided by Omc.period into points per window.
        /// </summary>
        public TimeSpan Durata { get; set; }
        public bool UseAllTimeStamps { get; set; }

        public UnitàDiMisura UnitàDiMisura { get; set; }

    }

    public class FiltriSonogrammaParam
    {
        public TimeHistory Serie { get; set; }
        public double ValoreSpicco { get; set; }
        public List<double> Bands { get; set; }
    }
}
