/*
 * A timestamped measure value that carries named lists of nullable doubles.
 */
using System.Collections.Generic;

namespace MiriLia.NsModules
{
    public interface IMeasureMultipleValue : IMeasureValue
    {
        Dictionary<string, List<double?>> data { get; set; }
    }
}
