/*
 * Error codes for a missing fast, slow or impulse profile. None is zero.
 */
namespace MiriLia.NsModules.Db
{
    public enum ImpulsiErrorCode
    {
        None = 0,
        ProfiloFastNotFound = 1000,
        ProfiloSlowNotFound = 1001,
        ProfiloImpulseNotFound = 1002,
    }
}
