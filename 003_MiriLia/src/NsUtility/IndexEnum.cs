// Single-number acoustic indexes of a building element (insulation, facade, impact and plant levels).
namespace MiriLia.NsUtility
{
    public enum IndexEnum
    {
        R,
        Rprimo,
        RPrimo45,
        RPrimoTRS,
        DNE,
        DNT,
        DLS2M_N,
        DLS2M_NT,
        LN,
        LprimoN,
        LprimoNT,
        Ld,
        Lden,
        LAS95A,
        LAS95AF,
        LAleqA,
        Ln,
        LnPP,
        LnPA,
        LnAW,
        LnT60,
        LRid,
        LRin,
        LValue
    }

    public static class IndexEnumExtensions
    {
        /// <summary>
        /// Display name of the index (its enum name).
        /// </summary>
        public static string ToDescription(this IndexEnum index) => index.ToString();
    }
}
