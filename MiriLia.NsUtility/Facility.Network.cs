// Facility helpers (partial: other files add their members): network availability.
using System.Net.NetworkInformation;

namespace MiriLia.NsUtility
{
    public static partial class Facility
    {
        /// <summary>True when a network interface other than loopback is up.</summary>
        public static bool InternetIsAvailable() => NetworkInterface.GetIsNetworkAvailable();
    }
}
