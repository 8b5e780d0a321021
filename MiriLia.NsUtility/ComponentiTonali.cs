// The tonal components found in a measure or source.
namespace MiriLia.NsUtility
{
    public class ComponentiTonali
    {
    }
}
