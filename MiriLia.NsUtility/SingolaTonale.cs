// One tonal component of an environmental level summary.
namespace MiriLia.NsUtility
{
    public class SingolaTonale
    {
    }
}
