/*
 * Defines two enums. The first chooses how tonal components are computed, Minimi or Iso1996_2017.
 * The second is the Pass, Fail or Doubt outcome of a measurement.
 */
using MiriLia.NsUtility;

namespace MiriLia.NsModules
{
    /// <summary>
    /// Il metodo di calcolo delle componenti tonali
    /// </summary>
    public enum MetodoCalcoloTonale
    {
        /// <summary>
        /// The explicit values 0 and 1 keep the numbers fixed even if members are reordered.
        /// </summary>
        Minimi = 0,
        Iso1996_2017 = 1
    }

    /// <summary>
    /// Il tipo di completamento della misura
    /// </summary>
    public enum PassFailEnum
    {
        /// <summary>
        /// Completamento positivo della misura
        /// </summary>
        Pass,
        /// <summary>
        /// Completamento negativo della misura
        /// </summary>
        Fail,
        /// <summary>
        /// Completamento "dubbio" della misura
        /// </summary>
        Doubt

    };
}
