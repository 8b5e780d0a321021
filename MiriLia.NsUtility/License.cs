// The signed-in user's licence: which modules (ENS, SIS) are enabled, the login kind and the
// outcome of sign-in/activation, as NoiseStudioUser and LicenseDB use them.
namespace MiriLia.NsUtility
{
    public class License
    {
        public EnabledModules EnabledModules { get; set; } = new EnabledModules();

        /// <summary>An administrator gets every module.</summary>
        public void Admin()
        {
            EnabledModules.Ens = true;
            EnabledModules.Sis = true;
        }
    }

    public class EnabledModules
    {
        public bool Ens { get; set; }
        public bool Sis { get; set; }

        public void Clear()
        {
            Ens = false;
            Sis = false;
        }
    }

    public enum LoginType
    {
        Secondario,
        Demo
    }

    public enum EsitoLogin
    {
        Generico,
        OffLIne,
        Error,
        SecondarioSlotEmpty,
        SecondarioEnabled,
        SecondarioExpired,
        TitolareEnabledMonoutente
    }
}
