// Acoustic sensitivity adjustment (calibration) recorded in a report's configuration.
namespace MiriLia.NsModules.Legacy
{
    public class RegolazioneSensibilitàAcustica
    {
    }
}
