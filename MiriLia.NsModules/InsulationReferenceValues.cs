namespace MiriLia.NsModules
{
    /// <summary>
    /// Classe che rappresenta i valori di riferimento per la verifica dei requisiti acustici passivi.
    /// </summary>
    public class InsulationReferenceValues
    {
        /// <summary>
        /// One entry per band frequency in the reference dictionaries. Third-octave and octave
        /// values sit side by side, each with its own spectrum adaptation term columns for the
        /// wider frequency ranges.
        /// </summary>
        public double Third { get; set; }
        public double Octave { get; set; }
        public double C { get; set; }
        public double Ctr { get; set; }
        public double OctaveC { get; set; }
        public double OctaveCtr { get; set; }
        public double C_50_3150 { get; set; }
        public double OctaveC_50_3150 { get; set; }
        public double C_50_5000 { get; set; }
        public double OctaveC_50_5000 { get; set; }
        public double Ctr_50_5000 { get; set; }
        public double OctaveCtr_50_5000 { get; set; }
    }
}
