/*
 * Declares FFT spectrum measurements reusing the octave configuration and value types.
 */
using Raven.Client.Documents;

namespace MiriLia.NsModules
{
    public class FFTmeasures : TimeMeasureBase<OctaveMeasureConfig, OctaveMeasureValue>
    {

    }

}
