/*
 * Holds compile-time string codes for measure parameters, integration modes and spectrum types,
 * and the combination used for levels. It also holds a minimum period and equipment and correction
 * codes.
 */
using MiriLia.NsModules.Db;

namespace MiriLia.NsModules
{
    public static class Globals
    {
        #region Tipici di DbMisura
        public const string LEQS = "LEQS";
        public const string FAST = "LFMX";
        public const string SLOW = "LSP";
        public const string IMPULSE = "LIP";
        public const string PONDERATION_IMPULSE = "A";
        public const string INTEGRATION_LIN = "LIN";
        public const string INTEGRATION_FAST = "FAST";
        public const string INTEGRATION_SLOW = "SLOW";
        public const string INTEGRATION_IMPULSE_DODL = "IMP";
        public const string INTEGRATION_IMPULSE = "IMPULSE";
        public const string SPECTRE_TYPE_AVG = "AVG";
        public const string SPECTRE_TYPE_INST = "INST";
        #endregion

        #region Tipici di livello
        /// <summary>
        /// The level triplet reuses LEQS, LIN and INST, so editing those constants changes these as
        /// well. Const values are copied into calling code at compile time, so callers must be
        /// rebuilt to see a change.
        /// </summary>
        public const string PARAMETER_FOR_LEVEL = LEQS;
        public const string INTEGRATION_FOR_LEVEL = INTEGRATION_LIN;
        public const string TYPE_FOR_LEVEL = SPECTRE_TYPE_INST;
        #endregion
        public const double MIN_PERIOD = 125.0;

        public const string NORMATIVA_EQUIPMENT_ENG = "16032";
        public const string NORMATIVA_EQUIPMENT_SURVEY = "10052";
        public const string CORRECTION_STANDARD = "STD";
        public const string CORRECTION_NORMALIZED = "NORM";
        public const string CORRECTION_NOCORRECTION = "NOCORR";

    }

}
