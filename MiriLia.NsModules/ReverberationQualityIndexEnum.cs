// Quality checks of a reverberation decay, one per check of IReverberationQualityIndex.
namespace MiriLia.NsModules
{
    public enum ReverberationQualityIndexEnum
    {
        BKMax,
        BKT20,
        BT,
        Co,
        Cu,
        NL,
        SDT20,
        SDT30
    }
}
