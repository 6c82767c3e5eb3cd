/*
 * Checks whether a server is reachable: any HTTP response within 3 seconds, even an error status,
 * counts, while exceptions and timeouts give false.
 */
using System;
using System.Net.Http;

namespace NKnxUpdateV4Lib
{
    public static class CGlobals
    {
        // Der Server antwortet innerhalb weniger Sekunden auf eine HTTP-Anfrage
        public static bool bfnInternetConnectionIsAvailable(String zServer)
        {
            try
            {
                using HttpClient cClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(3) };
                cClient.GetAsync(zServer).GetAwaiter().GetResult().Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
