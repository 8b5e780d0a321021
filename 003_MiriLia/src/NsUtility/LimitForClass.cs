// Limit of a building index for a class.
namespace MiriLia.NsUtility
{
    public class LimitForClass
    {
    }
}
