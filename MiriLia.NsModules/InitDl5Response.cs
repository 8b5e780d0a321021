/*
 * Pairs the initialized Dl5 with the latest measurement time.
 */
namespace MiriLia.NsModules;

public class InitDl5Response
{
    public Dl5 Dl5
    {
        get;
        set;
    }

    public DateTime MaxTimeStamp
    {
        get;
        set;
    }
}
