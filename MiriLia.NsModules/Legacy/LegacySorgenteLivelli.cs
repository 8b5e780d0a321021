// Source levels in report templates: fields "[[SORGENTE_<key>_<parameter>_<level>]]".
namespace MiriLia.NsModules.Legacy
{
    public static class LegacySorgenteLivelli
    {
        public const string PREFIX = "SORGENTE_";

        /// <summary>The key of a source field ("[[SORGENTE_k1_LAeq_Leq]]" gives "k1"); other tags are returned unchanged.</summary>
        public static string GetKeyFromTag(string tag)
        {
            string name = ReportTemplate.GetFieldName(tag);
            if (!name.StartsWith(PREFIX, StringComparison.CurrentCultureIgnoreCase))
                return tag;
            string rest = name.Substring(PREFIX.Length);
            int index = rest.IndexOf('_');
            return index < 0 ? rest : rest.Substring(0, index);
        }
    }
}
