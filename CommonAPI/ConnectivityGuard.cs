using LocalOprations;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;

namespace CommonAPI
{
    /// <summary>
    /// Static helper that blocks the calling thread while the machine has no working internet
    /// connection, so retry loops resume only once requests can reach the network again.
    /// </summary>
    public static class ConnectivityGuard
    {
        // Singleton HttpClient is recommended by Microsoft. Reuse this instance wherever possible
        // to avoid TCP port exhaustion. The Timeout on this instance sets the maximum time allowed
        // for any single connection attempt.
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Waits until Internet connection is available.
        /// Pauses calling thread silently until connection restores.
        /// </summary>
        public static void WaitUntilInternetAvailable(LogGenerator logger, LocalOprations.CExecutionHandlerForBackend m_CExeHandler = null)
        {
            // Makes sure the "lost" and "restored" messages are each written once per outage, not
            // on every 5 second poll.
            bool isLoggedOnce = false;

            while (true)
            {
                try
                {
                    // Checks connectivity first, so the stop check below runs only while the
                    // connection is down, and a stopped job on a live connection returns at once.
                    if (IsInternetAvailable(logger))
                    {
                        if (isLoggedOnce)
                        {
                            logger?.WriteLog("Internet restored. Resuming migration.");
                        }
                        break;
                    }

                    // If user stopped the job while we were waiting for the internet, abort the
                    // wait loop so the caller can exit cleanly via its post-call status check.
                    if (m_CExeHandler != null && m_CExeHandler.GetCurrentJobStatus() == LocalOprations.StatusEnum.Stopping)
                    {
                        // Stopping is the stop request the front end writes; it ends the wait.
                        break;
                    }

                    if (!isLoggedOnce)
                    {
                        isLoggedOnce = true;
                        logger?.WriteLog("Internet connection lost. Pausing migration...");
                    }

                    // With no stop handler given, this loop has no exit except a restored
                    // connection, so the caller can be blocked for as long as the outage lasts.
                    Thread.Sleep(5000); // Check every 5s
                }
                catch (Exception ee)
                {
                    // Exceptions are logged and the loop goes on polling; with no sleep on this
                    // path, repeated failures poll and log with no pause.
                    logger?.WriteLog($" [Exception]: in  connectivity Guard {ee.ToString()}");
                }
            }
        }

        /// <summary>
        /// Checks for reliable Internet connection using HttpClient downloading Google's generate_204.
        /// </summary>
        private static bool IsInternetAvailable(LogGenerator logger)
        {
            // Cheap local check; when no interface is up, the HTTP probe is skipped.
            if (!NetworkInterface.GetIsNetworkAvailable()) 
            {
                logger?.WriteLog("network Interface not availble ");
                return false;
            }

            try
            {
                // Reuse the shared _httpClient instance (declared at class level) instead of
                // creating a new one per call. Creating a new HttpClient on each call causes
                // the OS to accumulate TCP TIME_WAIT ports, which exhausts connections under
                // repeated monitoring while the internet is down.
                var response = _httpClient.GetAsync("https://clients3.google.com/generate_204").GetAwaiter();

                // Only a 204 counts as online; any other status, such as a captive portal page,
                // reads as offline. The 5 second client timeout limits how long each probe blocks.
                return response.GetResult().StatusCode == System.Net.HttpStatusCode.NoContent;
            }
            catch (Exception ee)
            {
                logger?.WriteLog("[Expetion] :  in IsInternetAvailable " + ee.Message +" ");       
                return false;
            }
        }
    }
}
