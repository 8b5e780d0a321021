/*
 * Sets up log4net once from a log4net.config file beside the entry assembly. Each subclass gets a
 * logger named after its concrete runtime type, and all classes share a static logger.
 */
using System.IO;
using System.Reflection;
using log4net;

namespace Galdetix.Ns1.Dodl2Dl5
{
    public class BaseLogged
    {
        static BaseLogged()
        {
            var repo = log4net.LogManager.GetRepository(Assembly.GetEntryAssembly());
            var configPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "log4net.config");
            Console.WriteLine("Config file path: " + configPath);
            log4net.Config.XmlConfigurator.Configure(repo, new FileInfo(configPath));
        }

        public BaseLogged()
        {
            // GetType() yields the derived type, so a Converter instance logs under Converter's
            // name.
            Log = LogManager.GetLogger(GetType());
        }

        public ILog Log { get; }

        /// <summary>Shared logger the MiriLia classes write to, from static members too.</summary>
        public static readonly ILog log = LogManager.GetLogger(typeof(BaseLogged));
    }
}
