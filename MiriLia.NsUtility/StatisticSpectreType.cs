// Statistic of a spectrum besides the average (SPECTRE_TYPE_AVG): names stored as text in the octave measure documents.
namespace MiriLia.NsUtility
{
    public enum StatisticSpectreType
    {
        MAX,
        MIN
    }
}
