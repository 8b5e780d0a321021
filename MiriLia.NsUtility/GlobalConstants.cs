/*
 * Gathers program-wide constants: date and time format patterns, configuration key names, folder
 * and image resource paths, a regular expression, a string array and three small enums.
 */
namespace MiriLia.NsUtility
{
    /// <summary>
    /// classe globale che rappresenta le costanti del programma
    /// </summary>
    public static class GlobalConstants
    {
        /// <summary>
        /// Day, month, year, then a 24-hour time with milliseconds after a comma;
        /// DateTimeFormatSeconds is the same without the milliseconds.
        /// </summary>
        public const string DateTimeFormat = @"dd/MM/yyyy HH:mm:ss,fff";
        public const string DateTimeFormatSeconds = @"dd/MM/yyyy HH:mm:ss";
        /// <summary>
        /// Colons are escaped because TimeSpan custom formats reject unescaped ones, and hh there
        /// is the hours component.
        /// </summary>
        public const string TimeFormatSeconds = @"hh\:mm\:ss"; //è come dire "hh\:mm\:ss"
        public const string NAME_EXECONFIG = "MiriLia.NsModules";
        public const string IMAGE_URI_PREFIX = "/MiriLia.ResourceDictionaries;component/Images/";
        public const string LEQ_REGEX = @"l\(?.\)?eq*";
        public const string KEY_LOGIN = "login";
        public const string KEY_PASSWORD = "password";
        public const string KEY_DBURL = "DbUrl";
        public const string KEY_DBCERTIFICATE = "DbCertificate";
        public const string KEY_DBNAME = "DbName";
        public const string LOCALPARSER_FOLDER_INSTALL = "LocalParser";
        public const string LOCALPARSER_FOLDER = "LocalParser\\file-parser";
        public const string EXPORT_FOLDER = "export";

        public static string[] INTEGRATION_FOR_LEQ = { "FAST", "SHORT" };

        public enum SpectralType
        {
            INST, INT
        }
        public enum SpectralAverageWeight
        {
            FAST, SLOW, AVG, MAX, MIN
        }
        public enum SpectralAverageType
        {
            EXPONENTIAL, LINEAR
        }
    }

}
