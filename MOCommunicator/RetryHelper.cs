/*
 * Runs an EWS action or a RestSharp request inside a bounded retry loop. Each variant makes up to
 * maxRetries attempts and logs each one. After most failures it calls ConnectivityGuard before
 * sleeping and trying again. The EWS forms honour ServerBusyException back-off. The REST form
 * sorts failures by status and follows Retry-After on 429. When throttling lasts through the last
 * attempt, it hands off to HandleThrottling, which keeps retrying 429s with no attempt limit. The
 * Action and REST forms end early when the job status reads Stopping.
 */
using System;
using System.Linq;
using System.Threading;
using CommonAPI;
using Microsoft.Exchange.WebServices.Data;
using RestSharp;
using System.Net;
using LocalOprations;
using static MOCommunicator.TokkenHandler;
using System.Text.Json;

namespace MOCommunicator
{
    public class RetryHelper
    {
        /// <summary>
        /// Returns true once the action runs without throwing. Returns false on a stop request or
        /// after the last failed attempt. error is cleared on entry and then holds the latest
        /// attempt's message.
        /// </summary>
        public static bool ExecuteWithRetryEWS(Action action, ref string error, LogGenerator logger, CExecutionHandlerForBackend cExecutionStatus, int maxRetries = 3, int defaultDelayMilliseconds = 10000)
        {
            error = null;
            // attempt counts from 1, so maxRetries is the total number of tries. With defaults
            // that means three tries with 10000 ms sleeps between them and none after the last.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                // Check for job stop signal
                if (cExecutionStatus.GetCurrentJobStatus() == StatusEnum.Stopping)
                {
                    // This check runs before every attempt, including the first, so a stop request
                    // returns false without calling the action.
                    logger?.WriteLog($"Job stopping requested. Exiting execution.");
                    error = "Execution stopped by user.";
                    return false;
                }
                try
                {
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} started.");
                    action();
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} succeeded.");
                    return true;
                }
                catch (ServerBusyException sbx)
                {
                    // This call comes before the delay is chosen and slept, so any wait it makes
                    // adds to the back-off.
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                    // A positive server back-off wins. For example, BackOffMilliseconds 2500
                    // sleeps 2500 ms, while 0 falls back to defaultDelayMilliseconds.
                    int delay = sbx.BackOffMilliseconds > 0 ? sbx.BackOffMilliseconds : defaultDelayMilliseconds;
                    error = $"Attempt {attempt} - Server busy: {sbx.Message}";
                    logger?.WriteLog($"[WARN] Server busy on attempt {attempt}. Retrying after {delay} ms. Error: {sbx.Message}");
                    if (attempt < maxRetries)
                    {
                        Thread.Sleep(delay);
                    }
                    else
                    {
                        logger?.WriteLog($"[ERROR] Operation failed after {maxRetries} attempts.");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                    error = $"Attempt {attempt} - Exception: {ex.Message}";
                    logger?.WriteLog($"[ERROR] Exception on attempt {attempt}: {ex}");
                    if (attempt < maxRetries)
                    {
                        Thread.Sleep(defaultDelayMilliseconds);
                    }
                    else return false;
                }
            }
            // Reached only when maxRetries is below 1, since every attempt inside the loop either
            // returns or sleeps and loops.
            return false;
        }
        /// <summary>
        /// Same loop for an action with a result. It returns the action's value, or null after the
        /// last failure. A null result with error still null means the action itself returned null.
        /// This form checks no job status before attempts.
        /// </summary>
        public static T ExecuteWithRetryEWS<T>(Func<T> action, ref string error, LogGenerator logger,CExecutionHandlerForBackend cExecutionStatus, int maxRetries = 3, int defaultDelayMilliseconds = 10000) where T : class
        {
            error = null;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} started.");
                    var result = action();
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} succeeded.");
                    return result;
                }
                catch (ServerBusyException sbx)
                {
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                    int delay = sbx.BackOffMilliseconds > 0 ? sbx.BackOffMilliseconds : defaultDelayMilliseconds;
                    error = $"Attempt {attempt} - Server busy: {sbx.Message}";
                    logger?.WriteLog($"[WARN] Server busy on attempt {attempt}. Retrying after {delay} ms. Error: {sbx.Message}");
                    if (attempt < maxRetries)
                    {
                        Thread.Sleep(delay);
                    }
                    else
                    {
                        logger?.WriteLog($"[ERROR] Operation failed after {maxRetries} attempts.");
                        return default;
                    }
                }
                catch (Exception ex)
                {
                    error = $"Attempt {attempt} - Exception: {ex.Message}";
                    logger?.WriteLog($"[ERROR] Exception on attempt {attempt}: {ex}");
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                    if (attempt < maxRetries)
                    {
                        Thread.Sleep(defaultDelayMilliseconds);
                    }
                    else return default;
                }
            }
            // Reached only when maxRetries is below 1.
            return default;
        }

		/// <summary>
		/// Returns the first successful response. Otherwise it returns the last failing response,
		/// or an empty RestResponse after a stop request or an exception on the final attempt.
		/// error is not cleared on entry, but every exit after at least one attempt writes it, and
		/// it is null only on success.
		/// </summary>
		public static RestResponse ExecuteWithRetry(
						Func<RestResponse> action,
						ref string error,
						LogGenerator logger,
                        CExecutionHandlerForBackend cExecutionStatus=null,
						int maxRetries = 3,
						int defaultDelayMilliseconds = 10000)
		{
			
			// Turns false at attempt 2 and stays false for the rest of the loop.
			bool isFirstAttempt = true;   
			for (int attempt = 1; attempt <= maxRetries; attempt++)
			{
				try
				{
					if(attempt > 1)
					{
						isFirstAttempt  = false;

					}
                    // Checked before each call when a handler is given, so a stop request skips
                    // the request and returns an empty response.
                    if (cExecutionStatus!=null && cExecutionStatus.GetCurrentJobStatus() == StatusEnum.Stopping)
                    {
						error = "Stopped by User";
                        RestResponse objStopUser = new RestResponse();

                        return objStopUser;   
                    }
					var response = action();
					
					// A 401 is retried until attempt reaches maxRetries, so with 3 retries three
					// attempts are made.
					if (response.StatusCode == HttpStatusCode.Unauthorized)
					{
					
						logger.WriteLog($"Token expired (401 Unauthorized), retrying... Attempt {attempt + 1}/{maxRetries}");
					
					
						if (attempt < maxRetries)
						{
						
							// 401s sleep a fixed 10000 ms whatever defaultDelayMilliseconds is,
							// and they skip the connectivity wait.
							System.Threading.Thread.Sleep(10000);
							continue;
						}
						else
						{
							error = "Unauthorized: Token could not be refreshed";
							return response; 
						}
					}
                    if (response != null && response.IsSuccessful)
                    {
                        error = null;
                        return response; 
                    }

                    // Every response that is neither 401 nor successful waits on connectivity here
                    // before it is sorted below.
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                    error = $"Attempt {attempt} failed. " +
							$"Status: {response?.StatusCode}, " +
							$"Message: {response?.ErrorMessage}";
					logger.WriteLog("Error there is error in req execution " + error);

					bool isThrottling = response != null && (response.StatusCode == HttpStatusCode.TooManyRequests); 
					var ServiceUnavailable = response != null && (response.StatusCode == HttpStatusCode.ServiceUnavailable);
					// Any transport exception that RestSharp captured counts here, not only a
					// timeout.
					var IsConnectionTimeout = response != null && response.ErrorException != null;
					// RestSharp reports status 0 when no HTTP response came back.
					var isUnknownError = response != null && (response.StatusCode == (HttpStatusCode)0);

					var IsTheBadRequest = response != null && (response.StatusCode == HttpStatusCode.BadRequest);
					// True for the Error, TimedOut and Aborted states, meaning anything short of a
					// completed exchange.
					var checkIfNotComplete = response != null && response.ResponseStatus != ResponseStatus.Completed;
					// isFirstAttempt makes the first failure always retryable, including a 400.
					bool shouldRetry = ServiceUnavailable || isUnknownError || IsConnectionTimeout || checkIfNotComplete||isFirstAttempt;


					// 429 is handled before shouldRetry, so it retries after the first attempt
					// too. On the last attempt it goes to HandleThrottling instead of returning.
					if (isThrottling)
					{
						// Without a Retry-After that parses as an integer, such as an HTTP-date
						// value, the default delay is used.
						int delay = defaultDelayMilliseconds;

						if (response.Headers != null &&
							response.Headers.Any(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase)))
						{
							var retryAfter = response.Headers.First(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase)).Value?.ToString();
							if (int.TryParse(retryAfter, out var retrySeconds))
							{
								// The header value is in seconds, so Retry-After 5 sleeps
								// 5000 ms.
								delay = retrySeconds * 1000; 
							}
						}
						logger.WriteLog($"[Error] throttle  attempt {attempt} retry after {attempt}s ");
						if (attempt < maxRetries)
						{
							Thread.Sleep(delay);
							continue; 
						}
						else
						{
				
							return HandleThrottling(action, logger, cExecutionStatus);
						}
					}
					else if ((shouldRetry && attempt < maxRetries) )
					{

						// Reached for 503, status 0, transport errors, incomplete responses or any
						// failure on the first attempt, as long as attempts remain.
						logger.WriteLog($"[Error] Something went wrong ( RETRY ACTIVE) Error attempt {attempt} retry after {attempt}s ");
						Thread.Sleep(defaultDelayMilliseconds);
						continue;

					}
					else if (IsTheBadRequest)
					{
						// A completed 400 from the second attempt on has every retry flag false,
						// so it comes back here at once.
						logger.WriteLog($"[Error] Bad request  invalid {error} ");

						return response;
					}
					else
					{
				
						// Other statuses such as 404 after the first attempt, and any retryable
						// failure on the last attempt, return as they are.
						return response; 
					}
				}
				catch (Exception ex)
				{
                    // Every exception retries. Even the final attempt sleeps the default delay
                    // before the loop ends.
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                    error = $"Attempt {attempt} exception: {ex.Message}";
					if (attempt == maxRetries)
						error += " - Max retry attempts reached.";
			
					Thread.Sleep(defaultDelayMilliseconds);

					logger.WriteLog($" sleeped for {defaultDelayMilliseconds} mile seconds ");

					continue;
				}
			}
    
			// Reached only when the last attempt threw, or when maxRetries is below 1.
			return new RestResponse(); 
		}

		// Helper method to handle throttling (HTTP 429) with retries
		private static RestResponse HandleThrottling(Func<RestResponse> action,
			LogGenerator logger,
            CExecutionHandlerForBackend cExecutionStatus = null)
		{
			
			// With no attempt limit, this returns only on success, a stop request, a non-429
			// response returned as is, or an exception, which gives an empty response.
			try
			{

				// Sleep used for each 429 when Retry-After is missing or not an integer.
				int delay = 10000;
				while (true)
				{
					try
					{
						// Unlike the main loop's stop response, this one carries "Process Stopped"
						// in both Content and ErrorMessage.
						if (cExecutionStatus != null && cExecutionStatus.GetCurrentJobStatus() == StatusEnum.Stopping)
						{
							var objStopUser = new RestSharp.RestResponse();
							objStopUser.Content = "Process Stopped";
							objStopUser.ErrorMessage = "Process Stopped";
							return objStopUser;
						}
                        var response = action();
                        if (response != null && response.IsSuccessful)
                        {
							logger.WriteLog("Retry Success");
                            return response; 
                        }
                        ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                        bool isThrottling = response != null && (response.StatusCode == HttpStatusCode.TooManyRequests);

                        var ServiceUnavailable = response != null && response.StatusCode == HttpStatusCode.ServiceUnavailable;
                        var IsConnectionTimeout = response != null && response.ErrorException != null;
                        var isUnknownError = response != null && response.StatusCode == (HttpStatusCode)0;
                        var IsTheBadRequest = response != null && (response.StatusCode == HttpStatusCode.BadRequest);
                        var checkIfNotComplete = response != null && response.ResponseStatus != ResponseStatus.Completed;

                        if (isThrottling)
                        {
                            int localdelay = delay;
                            if (response.Headers != null &&
                                response.Headers.Any(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase)))
                            {
                                var retryAfter = response.Headers.First(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase)).Value?.ToString();
                                if (int.TryParse(retryAfter, out int retrySeconds))
                                {
                                    // Seconds to milliseconds, as in the main loop.
                                    localdelay = retrySeconds * 1000;  
                                }
                            }
                            Thread.Sleep(localdelay);
                            continue;  
                        }
                        // Any failure other than 429, 503 included, ends the hand-off with that
                        // response.
                        return response;
                    }
                    catch (Exception ex)
					{
                        ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                        logger.WriteLog(ex.ToString());
						// Leaving the loop returns the empty response below.
						break;
					}
				}
				return new RestResponse();
			}
			catch (Exception ex)
			{
				return new RestResponse();
			}

		}

	}

}
