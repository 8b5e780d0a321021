/*
 * Declares data holders for an initial DL5 load: JsFile carries a file's name, size, type and
 * last-modified value, and InitDl5Response pairs a Dl5 with its maximum timestamp.
 */
using System;
using MiriLia.NsUtility;

namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
    }

    #region INITIAL DL5
    public class JsFile
    {
        public long lastModified { get; set; }
        public string name { get; set; }
        public long size { get; set; }
        public string type { get; set; }
    }
    public class InitDl5Response
    {
        public Dl5 Dl5 { get; set; }
        public DateTime MaxTimeStamp { get; set; }
    }
    #endregion
}
