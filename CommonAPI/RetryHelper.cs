/*
 * Wraps Exchange Web Services calls and REST calls in bounded retry loops that block the calling
 * thread while they wait. Every failure path first calls
 * ConnectivityGuard.WaitUntilInternetAvailable and then sleeps before the next attempt. In the
 * REST path, a 429 response hands control to HandleThrottling, which keeps calling until the
 * response is not 429. Three static fields are shared by every caller in the process: a request
 * counter, the end time of the current 10-second window, and a pause that throttling sets and a
 * later success resets.
 */
using LocalOprations;
using Microsoft.Exchange.WebServices.Data;
using RestSharp;
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace CommonAPI
{
    public static class RetryHelper
    {
        /// <summary>
        /// Counts the REST responses that ExecuteWithRetry got back without an exception. Once it
        /// passes 20, the window check runs and the counter is reset to 0.
        /// </summary>
        static int m_totalRequestsMade = 0;
        /// <summary>
        /// End of the current 10-second request window. It starts 10 seconds after the class is
        /// first used and is moved forward by the pacing code in ExecuteWithRetry.
        /// </summary>
        static DateTime m_dateTimeForCurrentSession = DateTime.Now.AddSeconds(10);
        /// <summary>
        /// HandleThrottling sets this to the Retry-After delay in milliseconds plus 2000. A
        /// successful ExecuteWithRetry call resets it to 0. Until then, it delays every REST
        /// attempt and every throttling loop.
        /// </summary>
        static int m_MillisecondsToSleep = 0;  // to add time between the requests 
        /// <summary>
        /// Returns true on the first attempt whose action does not throw. It returns false when the
        /// job is Stopping at the start of an attempt, or after the last attempt fails. For
        /// example, with maxRetries 3 and a ServerBusyException with no back-off, it sleeps 10000
        /// ms after attempts 1 and 2 and returns false after attempt 3 without sleeping.
        /// </summary>
        public static bool ExecuteWithRetryEWS(Action action, ref string error, LogGenerator logger , LocalOprations.CExecutionHandlerForBackend cExecutionStatus , int maxRetries = 3, int defaultDelayMilliseconds = 10000)
        {
            error = null;

            // Attempts count from 1. A maxRetries of 0 or less skips the loop and reaches the
            // final false.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                // Check job status before retry
                if (cExecutionStatus.GetCurrentJobStatus() == LocalOprations.StatusEnum.Stopping)
                {
                    logger?.WriteLog("Job stopping requested. Exiting execution.");
                    error = "Execution stopped by user.";
                    return false;
                }

                try
                {
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} started.");

                    action(); // Main EWS action

                    logger?.WriteLog($"[INFO] EWS attempt {attempt} succeeded.");
                    return true;
                }
                catch (ServerBusyException ex)
                {
                    // Server busy handling
                    ConnectivityGuard.WaitUntilInternetAvailable(logger , cExecutionStatus);
                    // The server's back-off hint wins when it is positive; otherwise
                    // defaultDelayMilliseconds is used.
                    int delay = ex.BackOffMilliseconds > 0 ? ex.BackOffMilliseconds : defaultDelayMilliseconds;
                    error = $"Attempt {attempt} - Server busy: {ex.Message}";

                    logger?.WriteLog($"[WARN] Server busy on attempt {attempt}. Retrying after {delay} ms. Error: {ex.Message}");

                    // The final attempt returns false at once, with error still holding that
                    // attempt's message.
                    if (attempt < maxRetries)
                    {
                        System.Threading.Thread.Sleep(delay);
                        continue;
                    }
                    else
                    {
                        logger?.WriteLog($"[ERROR] Operation failed after {maxRetries} attempts.");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // General exception handling

                    ConnectivityGuard.WaitUntilInternetAvailable(logger , cExecutionStatus);
                    // General exceptions use the fixed default delay, not a server hint.
                    error = $"Attempt {attempt} - Exception: {ex.Message}";

                    logger?.WriteLog($"[ERROR] Exception on attempt {attempt}: {ex.ToString()}");

                    if (attempt < maxRetries)
                    {
                        System.Threading.Thread.Sleep(defaultDelayMilliseconds);
                        continue;
                    }
                    else
                    {
                        // Unlike the server-busy branch, no summary line is logged here.
                        return false;
                    }
                }
            }

            // Reached only when maxRetries is below 1.
            return false; // fallback in case none succeeded
        }
        /// <summary>
        /// Returns the action's result, or null (T is a class) when every attempt fails. This
        /// overload has no stop check of its own: a Stopping status only ends the connectivity
        /// wait, and the retry loop carries on.
        /// </summary>
        public static T ExecuteWithRetryEWS<T>(Func<T> action, ref string error, LogGenerator logger, LocalOprations.CExecutionHandlerForBackend cExecutionStatus, int maxRetries = 3, int defaultDelayMilliseconds = 10000) where T :class
        {
            error = null;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} started.");

                    // A null result from the action counts as success and is returned as is.
                    T result = action();  // Main EWS action

                    logger?.WriteLog($"[INFO] EWS attempt {attempt} succeeded.");
                    return result;
                }
                catch (ServerBusyException ex)
                {
                    // Server busy handling
                    ConnectivityGuard.WaitUntilInternetAvailable(logger , cExecutionStatus);
                    // The delay is chosen the same way as in the non-generic overload.
                    int delay = ex.BackOffMilliseconds > 0 ? ex.BackOffMilliseconds : defaultDelayMilliseconds;
                    error = $"Attempt {attempt} - Server busy: {ex.Message}";

                    logger?.WriteLog($"[WARN] Server busy on attempt {attempt}. Retrying after {delay} ms. Error: {ex.Message}");

                    if (attempt < maxRetries)
                    {
                        System.Threading.Thread.Sleep(delay);
                        continue;
                    }
                    else
                    {
                        logger?.WriteLog($"[ERROR] Operation failed after {maxRetries} attempts.");
                        return default;
                    }
                }
                catch (Exception ex)
                {
                    // Here the error is logged before the connectivity wait, so the log entry
                    // comes ahead of any pause.
                    error = $"Attempt {attempt} - Exception: {ex.Message}";

                    logger?.WriteLog($"[ERROR] Exception on attempt {attempt}: {ex}");

                    ConnectivityGuard.WaitUntilInternetAvailable(logger , cExecutionStatus);

                    if (attempt < maxRetries)
                    {
                        System.Threading.Thread.Sleep(defaultDelayMilliseconds);
                        continue;
                    }
                    else
                    {
                        return default;
                    }
                }
            }

            // Reached only when maxRetries is below 1.
            return default;
        }
        /// <summary>
        /// Returns the last RestResponse the action produced, or an empty new RestResponse when the
        /// job stops or the last attempt throws. Before each call it applies the shared pacing, a
        /// process-wide rate limit and a fixed half-second gap.
        /// </summary>
        public static RestResponse ExecuteWithRetry(Func<RestResponse> action, ref string error , LogGenerator logger ,  CExecutionHandlerForBackend cExecutionStatus = null , int maxRetries = 3 , int defaultDelayMilliseconds = 10000)
        {
            bool shouldRetryRequest = true; // for single requests as it is not created by us, required only for the rest api requests not ews requests
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // This applies any pause left by an earlier throttled sequence.
                    Thread.Sleep(m_MillisecondsToSleep);

                    // From the second attempt on, only the signals combined into shouldRetry can
                    // cause another retry.
                    if (attempt > 1)
                    {
                        shouldRetryRequest = false;
                    }

                    if (cExecutionStatus != null && cExecutionStatus.GetCurrentJobStatus() == LocalOprations.StatusEnum.Stopping)
                    {
                        error = "Stopped by User";
                        // The stop check returns an empty response whose only marker is the error
                        // text.
                        return new RestResponse();
                    }

                    // Rate limit of about 20 calls per 10-second window. For example, if 21 calls
                    // have been counted and the window still has 7.4 s left, it sleeps 7000 ms,
                    // then moves the window end 10 s further and clears the counter.
                    if (m_totalRequestsMade > 20)
                    {
                        if (m_dateTimeForCurrentSession > DateTime.Now)
                        {
                            try
                            {
                                // Whole seconds, e.g. 7, turned into milliseconds for Thread.Sleep.
                                int secondsToWait = (int)(m_dateTimeForCurrentSession - DateTime.Now).TotalSeconds;
                                logger.WriteLog($"So Many Requests are made, making thread sleep for {secondsToWait} seconds");
                                Thread.Sleep(secondsToWait * 1000);
                                // The new end is measured from the old end, not from now.
                                m_dateTimeForCurrentSession = m_dateTimeForCurrentSession.AddSeconds(10);
                                m_totalRequestsMade = 0;
                            }
                            catch (Exception ee)
                            {
                                // already waited 
                            }
                        }
                        else
                        {
                            // The window has already passed, so a fresh 10-second window starts
                            // from now.
                            m_dateTimeForCurrentSession = DateTime.Now;
                            m_dateTimeForCurrentSession = m_dateTimeForCurrentSession.AddSeconds(10);
                            m_totalRequestsMade = 0;
                        }

                    }

                    // Every call is preceded by this fixed 500 ms gap, on top of any other pause.
                    Thread.Sleep(500);

                    var response = action();  // Direct call to the validation logic
                    // Only calls that returned without throwing are counted toward the rate limit.
                    m_totalRequestsMade++;
                    // Handle specific cases
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // The logged number is the next attempt, not the current one.
                        logger.WriteLog($"Token expired (401 Unauthorized), retrying... Attempt {attempt + 1}/{maxRetries}");
                        // With maxRetries 3, a 401 is retried only after attempt 1 (1 < 2). A 401
                        // on attempt 2 returns at once with the token error.
                        if (attempt < (maxRetries - 1))
                        {
                            Thread.Sleep(10000);
                            continue;
                        }
                        else
                        {
                            error = "Unauthorized: Token could not be refreshed";
                            return response;  // Reached max retries, return the response for further handling
                        }
                    }

                    if (response != null && response.IsSuccessful)
                    {
                        // Success also clears the throttling pause for all later calls.
                        m_MillisecondsToSleep = 0;
                        error = null;
                        return response;  // Successful request
                    }

                    // Waits for connectivity before classifying the failure.
                    ConnectivityGuard.WaitUntilInternetAvailable(logger , cExecutionStatus);


                    // When the response is null, status and message come out blank.
                    error = $"Attempt {attempt} failed. " +
                       $"Status: {response?.StatusCode}, " +
                       $"Message: {response?.ErrorMessage}";
                    logger.WriteLog("Error there is error in req execution " + error);
                    // Check if response was null first
                    bool isThrottled = response != null && response.StatusCode == HttpStatusCode.TooManyRequests;
                    bool isServiceUnavailable = response != null && response.StatusCode == HttpStatusCode.ServiceUnavailable; // 503
                    bool hasException = response != null && response.ErrorException != null;
                    bool isUnknownError = response != null && response.StatusCode == (HttpStatusCode)0; // Status code 0
                    bool isBadRequest = response != null && response.StatusCode == HttpStatusCode.BadRequest; // 400 Bad Request
                    bool isnotCompleted = response != null && response.ResponseStatus != ResponseStatus.Completed;

                    // Bad requests and throttling are not in this set. Throttling is handled
                    // separately below, and a bad request is returned once the first-attempt retry
                    // is used up.
                    bool shouldRetry = isServiceUnavailable || isUnknownError || hasException || isnotCompleted || shouldRetryRequest;

                    // Special handling for throttling response
                    if (isThrottled)
                    {
                        // If there is no parsable Retry-After header, nothing sleeps here; the
                        // default only appears in the log, and HandleThrottling does its own
                        // waiting.
                        int suggestedDelay = defaultDelayMilliseconds;

                        // Check if Retry-After header exists
                        if (response.Headers != null && response.Headers.Any(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase)))
                        {
                            // Parsed as seconds and slept in milliseconds before HandleThrottling
                            // tries again.
                            if (int.TryParse(response.Headers.First(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase)).Value?.ToString(), out int parsedDelay))
                            {
                                suggestedDelay = parsedDelay; // in seconds
                                Thread.Sleep(suggestedDelay * 1000);
                            }
                        }
                        logger.WriteLog($"[Error] throttle  attempt {attempt} retry after {suggestedDelay}s ");

                        // A throttled response ends this loop whatever the attempt count. The
                        // caller gets HandleThrottling's result, while error keeps this attempt's
                        // message.
                        return HandleThrottling(action, logger , cExecutionStatus); // Specialized throttled handler
                    }

                    // Retry scenarios



                    // Any first failure is retried; later ones only on the signals in shouldRetry.
                    if (shouldRetryRequest && attempt < (maxRetries ))
                    {
                        // The first-failure retry always sleeps 10 s, regardless of
                        // defaultDelayMilliseconds.
                        Thread.Sleep(10000);
                        continue;
                    }

                    // Later attempts retry only on 503, status 0, a transport exception or an
                    // incomplete response.
                    if (shouldRetry && attempt < maxRetries)
                    {


                        logger.WriteLog($"[Error] Something went wrong ( RETRY ACTIVE) Error attempt {attempt} retry after {attempt}s ");

                        Thread.Sleep(defaultDelayMilliseconds); // Default delay

                        continue;
                    }

                    // Stop retrying if bad request
                    if (isBadRequest)
                    {
                        // This differs from the final return only by its log line.
                        logger.WriteLog("[Error] Bad request  invalid " + error + " Not attempting for retry");
                        return response;
                    }

                    return response; // For all other cases
                }
                catch (Exception ex)
                {
                    // Covers exceptions thrown by the action or by the pacing code. On the last
                    // attempt, control leaves the loop and an empty response is returned.
                    ConnectivityGuard.WaitUntilInternetAvailable(logger , cExecutionStatus);

                    error = $"Attempt {attempt} exception: {ex.Message}";

                    // Only the message marks the final attempt; the sleep below still runs before
                    // the loop ends.
                    if (attempt == maxRetries)
                    {
                        error += " - Max retry attempts reached.";
                    }



                    Thread.Sleep(defaultDelayMilliseconds);
                    logger.WriteLog($" sleeped for {defaultDelayMilliseconds} mile seconds " );

                    continue;
                }
            }

            // Reached when the last attempt threw, or when maxRetries is below 1.
            return new RestResponse();
        }

        /// <summary>
        /// Calls the action again and again, with no attempt limit, until it gets a success, a
        /// non-429 response, a stop or an exception. For example, each 429 with Retry-After 30
        /// sleeps 32000 ms and sets the shared pause to 32000. A 429 without that header sleeps
        /// 12000 ms and leaves the pause unchanged.
        /// </summary>
        private static RestResponse HandleThrottling(Func<RestResponse> action, LogGenerator logger , CExecutionHandlerForBackend cExecutionStatus = null)
        {
            try
            {
                logger.WriteLog("Handling Throttling");
                int maxThrottleDelay = 10000; // Default if no Retry-After
                while (true)
                {
                    // This applies the pause stored by an earlier 429.
                    Thread.Sleep(m_MillisecondsToSleep);
                    bool shouldRetryRequest = true;
                    try
                    {
                        if (cExecutionStatus != null && cExecutionStatus.GetCurrentJobStatus() == LocalOprations.StatusEnum.Stopping)
                        {
                            // A stop here returns a response marked "Process Stopped", unlike the
                            // blank response ExecuteWithRetry returns on stop.
                            return new RestResponse()
                            {
                                Content = "Process Stopped",
                                ErrorMessage = "Process Stopped"
                            };
                        }

                        var response = action();

                        if( response != null && response.IsSuccessful)
                        {
                            logger.WriteLog("Retry Success");
                            return response; // SUCCESS!
                        }

                        // Even a 429 waits for connectivity before the delay below.
                        ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);

                        bool isThrottled = response != null && response.StatusCode == HttpStatusCode.TooManyRequests;
                        bool isServiceUnavailable = response != null && response.StatusCode == HttpStatusCode.ServiceUnavailable; // 503

                        bool hasException = response != null && response.ErrorException != null;
                        bool isUnknownError = response != null && response.StatusCode == (HttpStatusCode)0; // Status code 0
                        bool isBadRequest = response != null && response.StatusCode == HttpStatusCode.BadRequest; // 400 Bad Request

                        bool isnotCompleted = response != null && response.ResponseStatus != ResponseStatus.Completed;

                        if (isThrottled)
                        {
                            // Without a parsable Retry-After header, this default plus the 2000 ms
                            // buffer gives a 12 s sleep.
                            int suggestedDelay = maxThrottleDelay;

                            // Check if Retry-After header exists
                            if (response.Headers != null && response.Headers.Any(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase)))
                            {
                                if (int.TryParse(response.Headers.First(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase)).Value?.ToString(), out int parsedDelay))
                                {
                                    suggestedDelay = parsedDelay * 1000; // Convert seconds to ms
                                    logger.WriteLog("Throttling Occured waiting for :" + suggestedDelay.ToString());
                                    // Stored so that later calls in both methods keep pausing
                                    // until a success in ExecuteWithRetry resets it.
                                    m_MillisecondsToSleep = suggestedDelay + 2000;
                                }
                            }

                            Thread.Sleep(suggestedDelay + 2000); // Add a small buffer
                            continue;
                        }
                        else
                        {
                            // Any non-429 result is returned as is, including failures and a null
                            // response.
                            return response;
                        }

                    }
                    catch (Exception ee)
                    {
                        ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                        logger.WriteLog(ee.ToString());
                        // An exception ends the loop and leads to the empty response below.
                        break;
                    }

                }


                return new RestResponse();
            }
            catch (Exception ee)
            {
                // A failure outside the loop also yields an empty response.
                return new RestResponse();
            }
        }
    }
}
