// Unit of the values the analysis code works on (dB levels or Pa pressures); Db is the callers' other name for dB.
namespace MiriLia.NsModules
{
    public enum UnitàDiMisura
    {
        UDM_dB = 0,
        Db = UDM_dB,
        UDM_Pa = 1
    }
}
