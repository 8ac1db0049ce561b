using CommonAPI;
using LocalOprations;
using System;

namespace MOCommunicator
{
    /// <summary>
    /// Blocks the calling thread while there is no internet connectivity, so migration work resumes
    /// only after it returns.
    /// </summary>
    public static class ConnectivityGuard
    {
        /// <summary>
        /// Returns when connectivity is confirmed, or early when the job status becomes
        /// Stopping. Callers must re-check the stop status, because the return looks the same
        /// in both cases.
        /// </summary>
        public static void WaitUntilInternetAvailable(LogGenerator logger,CExecutionHandlerForBackend m_CExeHandler=null)
        {
            bool disconnectionLogged = false;

            // Wait till internet works
            while (true)
            {
                try
                {
                    if (IsInternetAvailable(logger))
                    {
                        // The lost message is written once per outage, and the restored message
                        // only after an outage was logged.
                        if (disconnectionLogged)
                        {
                            logger?.WriteLog("Internet restored. Resuming migration.");
                        }
                        break;

                    }
                    // Check stop request while waiting
                    if (m_CExeHandler != null && m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Stopping)
                    {
                        break; // Exit guard if stop requested
                    }

                    if (!disconnectionLogged)
                    {
                        disconnectionLogged = true;
                        logger?.WriteLog("Internet connection lost. Pausing migration...");
                    }

                    System.Threading.Thread.Sleep(5000); // retry every 5 seconds
                }
                catch (Exception ex)
                {
                    logger?.WriteLog(" [Exception]: in  connectivity Guard " + ex.ToString());
                }
                
            }

        }

        /// <summary>
        /// One shared client for all probes; the 5-second timeout bounds each check so a stalled
        /// request cannot hang the loop.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient()
        {
            Timeout = TimeSpan.FromSeconds(5)
        };
        /// <summary>
        /// Available only when an adapter is up and the probe URL answers with exactly 204; a
        /// captive portal answering 200 counts as offline.
        /// </summary>
        private static bool IsInternetAvailable(LogGenerator logger)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                logger?.WriteLog("network Interface not availble ");
                return false;
            }

            try
            {
                //  Only checks connectivity, NOT authentication
                var response = _httpClient.GetAsync(ServiceUrls.Connectivity + "/generate_204").GetAwaiter().GetResult();
                return response.StatusCode == System.Net.HttpStatusCode.NoContent;
            }
            catch (Exception ex)
            {
                logger?.WriteLog("[Expetion] :  in IsInternetAvailable "+ex.Message+" ");
                return false;
            }
        }
    }
}
