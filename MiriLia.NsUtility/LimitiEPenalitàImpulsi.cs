// Base of the impulse limits and penalties of a standard.
namespace MiriLia.NsUtility
{
    public class LimitiEPenalitàImpulsi
    {
    }
}
