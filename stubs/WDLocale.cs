// Stand-in for the maker's WDLocale library: only the members WDActivation calls.
using System.Globalization;

namespace WDLocale
{
    public static class LocaleMgr
    {
        public static int GetUserGeoID()
        {
            return RegionInfo.CurrentRegion.GeoId;
        }

        public static string GetFriendlyCountryName()
        {
            return RegionInfo.CurrentRegion.DisplayName;
        }
    }
}
