/*
 * Static probes of the machine that catch every exception and answer a neutral value instead: an
 * empty string, false or 0. They read the region and time zone the system reports, the Windows
 * setting for automatic time zones, the last BI server index kept in the user's registry, and run
 * two HTTP reachability checks. Each HTTP check blocks its caller on .Result for up to ten
 * seconds.
 */
using System;
using System.Globalization;
using System.Net.Http;
using Microsoft.Win32;

namespace BusinessIntelligenceTransfer.Uploader
{
    /// <summary>
    /// Readings of the system that choose the BI server. The registry exists only on Windows: elsewhere
    /// those readings answer 0 or false.
    /// </summary>
    static class CommonUtils
    {
        public static string GetSystemRegion()
        {
            try
            {
                // The region follows the current culture: under zh-CN, as in the upload tests, it
                // answers CN once cached data is cleared.
                return RegionInfo.CurrentRegion.TwoLetterISORegionName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <returns>The local time zone's Windows id.</returns>
        public static string GetSystemTimeZone()
        {
            try
            {
                string id = TimeZoneInfo.Local.Id;
                // On Unix the local id is an IANA name, taken from TZ in the tests; Asia/Shanghai,
                // for example, converts to China Standard Time. A Windows id does not convert and
                // is returned unchanged.
                return TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out string windowsId) ? windowsId : id;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <returns>Whether Windows sets the time zone automatically.</returns>
        public static bool GetSystemAutoTimezoneFlag()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\tzautoupdate"))
                {
                    // Only an int Start value of 3 gives true. A missing key, any other value or a
                    // value of another type gives false.
                    return key?.GetValue("Start") is int start && start == 3;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static int GetLastBIServer()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\BusinessIntelligence"))
                {
                    // Gives 0 when the key or the value is missing, or when the value is not an
                    // int.
                    return key?.GetValue("LastBIServer") is int server ? server : 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static bool TrySendWWSite(string url)
        {
            try
            {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    // Any status outside 2xx, a timeout or a network error gives false.
                    return client.GetAsync(url).Result.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <returns>Whether a site that sends visitors in China to its China host does so.</returns>
        public static bool TrySendMSSiteWithCNResp()
        {
            try
            {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    // HttpClient follows redirects by default, so RequestMessage.RequestUri holds
                    // the final address, and only the exact host cn.bing.com counts.
                    return client.GetAsync("https://www.bing.com").Result.RequestMessage.RequestUri.Host == "cn.bing.com";
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
