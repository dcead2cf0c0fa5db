// Stand-in for the maker's WDNet library: only the members WDActivation calls.
using System.Net.NetworkInformation;

namespace WDNet
{
    public static class NetworkUtilities
    {
        // Whether a network other than loopback is up
        public static bool IsInternetConnected()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
