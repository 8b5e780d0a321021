// Environmental level of a report; its property names are the arguments of "[[LIVELLO_AMBIENTALE_<index>_<name>]]".
namespace MiriLia.NsModules.Legacy
{
    public class LegacyReportLivelloAmbientale
    {
        /// <summary>
        /// Name and Caption start empty rather than null; every numeric field starts at 0, so a
        /// level that was never set reads the same as a measured 0.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string Caption { get; set; } = string.Empty;
        public double LA { get; set; }
        public double LC { get; set; }
        public double LR { get; set; }
        public double LD { get; set; }
        public double LAeq { get; set; }
        public double Ki { get; set; }
        public double Kt { get; set; }
        public double Kb { get; set; }
        public double SogliaDiRumore { get; set; }
        /// <summary>
        /// Each threshold is followed by its own exceeded flag. The flag is stored, not worked out
        /// from the threshold here, so whoever fills the object must keep each pair in step.
        /// </summary>
        public bool SogliaSuperata { get; set; }
        public double SogliaDifferenziale { get; set; }
        public bool SogliaDiffSuperata { get; set; }
        public double SogliaDiEmissione { get; set; }
        public bool SogliaEmissioneSuperata { get; set; }
        public string ClasseTerritoriale { get; set; } = string.Empty;
        public double BonusTempoParziale { get; set; }
        public TimeSpan DurataComplessivaSorgente { get; set; }
        public TimeSpan DurataImpostataSorgente { get; set; }
    }
}
