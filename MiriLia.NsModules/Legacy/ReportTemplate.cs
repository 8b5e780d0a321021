// Reads report template fields written as "[[NAME]]" (for example "[[LIVELLO_AMBIENTALE_2_LA]]").
namespace MiriLia.NsModules.Legacy
{
    public static class ReportTemplate
    {
        /// <summary>Name of a field without its "[[" "]]" markers.</summary>
        public static string GetFieldName(string field)
        {
            string name = (field ?? string.Empty).Trim();
            if (name.StartsWith("[[")) name = name.Substring(2);
            if (name.EndsWith("]]")) name = name.Substring(0, name.Length - 2);
            return name;
        }

        /// <summary>Number written right after prefix in the field, or -1 when the field does not start with prefix or has no number there.</summary>
        public static int GetIndexFromField(string field, string prefix)
        {
            if (field == null || prefix == null || !field.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
                return -1;
            string digits = new string(field.Substring(prefix.Length).TakeWhile(char.IsDigit).ToArray());
            return digits.Length > 0 && int.TryParse(digits, out int index) ? index : -1;
        }
    }
}
