/*
 * Pairs a band with the value measured or referenced at that band.
 */
namespace MiriLia.NsModules
{
    public class ValuePerBand
    {
        public ValuePerBand(double band, double value) 
        {
            Band = band; 
            Value = value;
        }

        public double Band { get; set; }
        public double Value { get; set; }
    }
}
