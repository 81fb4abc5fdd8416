/*
 * Runs a caller-supplied operation up to maxRetries times, sleeping between failed attempts and
 * reporting the latest failure through a ref error string. The two ExecuteWithRetryEWS overloads
 * treat a thrown exception as failure: one returns a bool, the other the action's result or null.
 * ExecuteWithRetry instead inspects the returned RestResponse, handling success and 401 first,
 * waiting on Retry-After for 429, and retrying other failures only for 503, status 0 or the first
 * attempt. Exception paths and non-401 failed responses call
 * ConnectivityGuard.WaitUntilInternetAvailable before any sleep.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using CommonAPI;
using LocalOprations;
using RestSharp;

namespace MOCommunicator
{
    public class RetryHelper
    {
        /// <summary>
        /// Returns true as soon as action completes without throwing, and false once the job is
        /// stopping or all attempts threw; with the defaults that is three attempts separated by
        /// two 10-second sleeps.
        /// </summary>
        public static bool ExecuteWithRetryEWS(Action action,
                                               ref string error,
                                               LogGenerator logger,
                                               CExecutionHandlerForBackend cExecutionStatus,
                                               int maxRetries = 3,
                                               int defaultDelayMilliseconds = 10000)
        {
            error = null;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                // cExecutionStatus is dereferenced here without a null check, so this overload
                // needs a handler; because the check runs before every attempt, a stop request
                // ends the loop between retries.
                if (cExecutionStatus.GetCurrentJobStatus() == StatusEnum.STOPPING)
                {
                    logger?.WriteLog("Job stopping requested. Exiting execution.");
                    error = "Execution stopped by user.";
                    return false;
                }
                try
                {
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} started.");
                    action();
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} succeeded.");
                    // error is not cleared on success, so after a failed attempt followed by a
                    // successful one it still holds the earlier message while true is returned.
                    return true;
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
                    else
                    {
                        // The last failed attempt returns without sleeping.
                        return false; // Final failure
                    }
                }
            }

            // Reached only when maxRetries is below 1, because the loop body then never runs.
            return false;
        }

        /// <summary>
        /// Same exception-driven loop for an action that produces a value, but without a STOPPING
        /// check; the class constraint lets null mark final failure, so a null returned by the
        /// action itself cannot be told apart from failure by the return value alone.
        /// </summary>
        public static T ExecuteWithRetryEWS<T>(Func<T> action,
                                               ref string error,
                                               LogGenerator logger,
                                               CExecutionHandlerForBackend cExecutionStatus,
                                               int maxRetries = 3,
                                               int defaultDelayMilliseconds = 10000)
            where T : class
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
                catch (Exception ex)
                {
                    error = $"Attempt {attempt} - Exception: {ex.Message}";
                    logger?.WriteLog($"[ERROR] Exception on attempt {attempt}: {ex}");
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                    if (attempt < maxRetries)
                    {
                        Thread.Sleep(defaultDelayMilliseconds);
                    }
                    else
                    {
                        // As in the bool overload, error keeps the last attempt's message and is
                        // not reset if a later attempt succeeds.
                        return null; // Final failure
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// cExecutionStatus may be null here; the stop check is then skipped.
        /// </summary>
        public static RestResponse ExecuteWithRetry(
            Func<RestResponse> action,
            ref string error,
            LogGenerator logger,
            CExecutionHandlerForBackend cExecutionStatus = null,
            int maxRetries = 3,
            int defaultDelayMilliseconds = 10000
        )
        {
            // BForce is true only on attempt 1 and makes canRetry true for any failed response
            // reaching that test, e.g. a 404 on attempt 1 sleeps 10 s and retries, while a 404 on
            // attempt 2 is returned.
            bool BForce = true;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    if (attempt > 1)
                    {
                        BForce = false;
                    }
                    if (cExecutionStatus != null && cExecutionStatus.GetCurrentJobStatus() == StatusEnum.STOPPING)
                    {
                        logger?.WriteLog("Job stopping requested. Exiting folder enumeration.");
                        // Stopping returns an empty RestResponse without setting error, so error
                        // keeps whatever the caller or an earlier attempt left in it.
                        return new RestResponse();
                    }

                    // Execute the provided action
                    RestResponse response = action();


                    // A null response throws on this property access and is handled by the catch
                    // block like any other exception.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        logger?.WriteLog($"Token expired (401 Unauthorized), retrying... Attempt {attempt + 1}/{maxRetries}");
                        if (attempt < maxRetries)
                        {
                            // The 401 wait is a fixed 10 seconds regardless of
                            // defaultDelayMilliseconds, and this path does not call the
                            // connectivity wait.
                            Thread.Sleep(10000);
                            continue;
                        }
                        else
                        {
                            error = "Unauthorized: Token could not be refreshed";
                            return response;
                        }

                    }
                    else if (response != null && response.IsSuccessful)
                    {
                        error = null; // Clear last error on success
                        return response;
                    }

                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                    error = $"Attempt {attempt} failed. " +
                            $"Status: {response?.StatusCode}, " +
                            $"Message: {response?.ErrorMessage}";
                    bool isThrottle =
                         response != null &&
                        response.StatusCode == HttpStatusCode.TooManyRequests;

                    // 503 ServiceUnavailable
                    bool isServiceUnavailable =
                        response != null &&
                        response.StatusCode == HttpStatusCode.ServiceUnavailable;

                    // Exception from SDK (network / timeout)
                    bool isSdkException =
                        response != null &&
                        response.ErrorException != null && response.StatusCode == (HttpStatusCode)0;

                    // HTTP 0 (connection reset / network failure)
                    bool isNetworkZero =
                        response != null &&
                        response.StatusCode == (HttpStatusCode)0;

                    bool isBadRequest = response != null && response.StatusCode == HttpStatusCode.BadRequest;

                    // This flag and isSdkException both require status 0, so canRetry comes down
                    // to 503, status 0, or the first attempt.
                    bool isNotValidErrorManually = response != null && response.ResponseStatus != ResponseStatus.Completed && response.StatusCode == (HttpStatusCode)0;

                    // Allowed to retry only when system-level retry triggers occur
                    bool canRetry = isServiceUnavailable || isNetworkZero || isSdkException || isNotValidErrorManually || BForce;


                    // Throttling (429) - wait and retry
                    if (isThrottle)
                    {
                        int delayMs = defaultDelayMilliseconds;

                        if (response.Headers != null)
                        {
                            var retryAfter = response.Headers
                                                     .FirstOrDefault(h => h.Name.Equals("Retry-After",
                                                                                       StringComparison.OrdinalIgnoreCase));

                       
                            if (retryAfter != null &&
                                int.TryParse(retryAfter.Value?.ToString(), out int seconds))
                            {
                                // Retry-After is read as whole seconds, e.g. "30" gives 30000 ms;
                                // a value that is not an integer fails TryParse and the default
                                // delay stays.
                                delayMs = seconds * 1000;
                            }
                        }

                        logger?.WriteLog($"[Error] throttle  attempt {attempt} retry after {delayMs / 1000}s ");
                        // On the last attempt a 429 falls through: the retry test fails on attempt
                        // < maxRetries, and the throttled response is returned with error already
                        // set.
                        if (attempt < maxRetries)
                        {
                            Thread.Sleep(delayMs);
                            continue;
                        }
                    }

                    // Retry allowed by system policy
                    if ((canRetry) && attempt < maxRetries)
                    {
                        logger?.WriteLog($"[Error] Something went wrong ( RETRY ACTIVE) Error attempt {attempt} retry after {defaultDelayMilliseconds / 1000}s ");
                        Thread.Sleep(defaultDelayMilliseconds);
                        continue;
                    }


                    // Bad request → fail fast
                    if (isBadRequest)
                    {
                        // A 400 reaches here only from attempt 2 onward, since BForce retries it
                        // on attempt 1; it is returned just like the generic case below.
                        logger?.WriteLog("[Error] Bad request  invalid " + error + " ");
                        return response;
                    }

                    // Return last response (business-rule failures, 404, 403, OOO, validation, etc.)
                    return response;
                }
                catch (Exception ex)
                {
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                    error = $"Attempt {attempt} exception: {ex.Message}";
                    if (attempt == maxRetries)
                    {
                        error += " - Max retry attempts reached.";
                    }
                    // The sleep runs even after the final attempt's exception, just before the
                    // loop ends.
                    Thread.Sleep(defaultDelayMilliseconds);
                    logger?.WriteLog($" sleeped for {defaultDelayMilliseconds} mile seconds ");

                }
            }
            // Returned after an exception on the final attempt, or when maxRetries is below 1;
            // this is an empty RestResponse rather than null, with error carrying the max-retries
            // message in the first case.
            return new RestResponse();
        }
    }
}
