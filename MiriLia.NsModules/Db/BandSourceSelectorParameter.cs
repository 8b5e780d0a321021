/*
 * Plain data holders that pair a list of band values and the SelectorAnd flag with threshold
 * selectors, each an Intervallo<double> plus a value.
 */
using MiriLia.NsUtility;

namespace MiriLia.NsModules.Db;

public class BandSourceSelectorParameter
{
    public IList<double> Bands { get; set; } = new List<double>();
    public bool SelectorAnd { get; set; }

    public IList<BandSourceSelector> SoglieSuBanda = new List<BandSourceSelector>();
}

public class BandSourceSelector
{
    public Intervallo<double> Soglie { get; set; } = new Intervallo<double>();
    public double Value { get; set; }
}
