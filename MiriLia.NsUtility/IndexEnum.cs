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

        /// <summary>
        /// Noise kind of the index, grouped as IndexesValues.GetGlobalIndexes groups them:
        /// impact levels, facade insulation, otherwise airborne; LValue has none.
        /// </summary>
        public static NoiseType ToNoiseType(this IndexEnum index) => index switch
        {
            IndexEnum.LN or IndexEnum.LprimoN or IndexEnum.LprimoNT or IndexEnum.LRid or IndexEnum.LRin or IndexEnum.LnT60 or IndexEnum.LnAW => NoiseType.Impact,
            IndexEnum.DLS2M_N or IndexEnum.DLS2M_NT or IndexEnum.Ln or IndexEnum.LnPP or IndexEnum.LnPA => NoiseType.Facade,
            IndexEnum.LValue => NoiseType.None,
            _ => NoiseType.Airborne
        };
    }
}
