// Standard of the equal-loudness (isophonic) curves.
namespace MiriLia.NsUtility
{
    public enum PhonLevelNormative
    {
        Fletcher
    }
}
