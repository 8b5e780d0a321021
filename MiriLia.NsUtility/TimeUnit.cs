// Unit of a period length, turned into a TimeSpan by FasciaOraria.GetTimeSpanPerDurata.
namespace MiriLia.NsUtility
{
    public enum TimeUnit
    {
        Seconds,
        Minutes,
        Hours,
        Days
    }
}
