// Small helpers shared by the modules; partial so other files can add their own helpers.
using System.Collections.Generic;

namespace MiriLia.NsUtility
{
    public static partial class Facility
    {
        /// <summary>
        /// Pairs each band frequency with the value at the same position; extra bands or values
        /// are dropped.
        /// </summary>
        public static Dictionary<double, double> GetValuesWithBands(double[] bands, double[] values)
        {
            var ret = new Dictionary<double, double>();
            for (int i = 0; i < bands.Length && i < values.Length; i++)
                ret[bands[i]] = values[i];
            return ret;
        }
    }
}
