using System.Diagnostics;
using System.Net;
using CommonAPI;
using MOCommunicator;
using RestSharp;

namespace Backend.Tests
{
    public class ResilienceTests
    {
        /// <summary>
        /// Builds a canned reply with no network call; success is derived from the code, so
        /// anything from 300 up counts as a failure.
        /// </summary>
        private static RestResponse Response(HttpStatusCode status, params HeaderParameter[] headers)
        {
            return new RestResponse(new RestRequest()) { StatusCode = status, IsSuccessStatusCode = (int)status < 300, ResponseStatus = ResponseStatus.Completed, Headers = headers };
        }

        // Runs ExecuteWithRetry over a list of answers with small delays; gives the result and the number of calls.
        private static (RestResponse Result, int Calls, string Error) Retry(string jobId, params RestResponse[] answers)
        {
            int calls = 0;
            string error = "";
            // Each call hands out the next canned answer and bumps the count, so a call past the
            // end of the list throws IndexOutOfRangeException.
            var result = RetryHelper.ExecuteWithRetry(() => answers[calls++], ref error, Graph.Logger(jobId), Graph.Status(jobId, StatusEnum.Running), 3, 10);
            return (result, calls, error);
        }

        [Fact]
        public void WrongClientSecretGivesErrorAndNoToken()
        {
            string error = "";
            string token = new TokkenHandler(Graph.Tenant, Graph.ClientId, "wrong-secret").GetToken(ref error);
            Assert.True(string.IsNullOrEmpty(token));
            Assert.Contains("invalid_client", error);
        }

        [Fact]
        public void ServiceUnavailableIsRetriedUntilSuccess()
        {
            var (result, calls, error) = Retry("retry-503", Response(HttpStatusCode.ServiceUnavailable), Response(HttpStatusCode.ServiceUnavailable), Response(HttpStatusCode.OK));
            Assert.Equal(HttpStatusCode.OK, result.StatusCode);
            Assert.Equal(3, calls);
            // The empty starting error must come back as null after a success.
            Assert.Null(error);
        }

        [Fact]
        public void ThrottlingWaitsRetryAfter()
        {
            var watch = Stopwatch.StartNew();
            var (result, calls, _) = Retry("retry-429", Response(HttpStatusCode.TooManyRequests, new HeaderParameter("Retry-After", "2")), Response(HttpStatusCode.OK));
            Assert.Equal(HttpStatusCode.OK, result.StatusCode);
            Assert.Equal(2, calls);
            // The 2-second Retry-After must win over the small configured delay, so at least 2000
            // ms pass.
            Assert.True(watch.ElapsedMilliseconds >= 2000, $"waited {watch.ElapsedMilliseconds} ms");
        }

        [Fact]
        public void BadRequestComesBackAfterOneRetry()
        {
            // A real user create with no password, sent to get a genuine 400 body for the helper
            // to report.
            var request = new RestRequest("https://graph.microsoft.com/v1.0/users", Method.Post).AddHeader("Authorization", "Bearer " + Graph.Token()).AddJsonBody(new { displayName = "No Password" });
            var badRequest = new RestClient().Execute(request);
            // The OK at the end is never reached: a 400 is returned after one retry.
            var (result, calls, error) = Retry("retry-400", badRequest, badRequest, Response(HttpStatusCode.OK));
            Assert.Equal(HttpStatusCode.BadRequest, result.StatusCode);
            Assert.Equal(2, calls);
            Assert.Contains("BadRequest", error);
        }

        [Fact]
        public void StoppingJobGetsNoCall()
        {
            int calls = 0;
            string error = "";
            // With the job already STOPPING the helper must neither call the action nor report
            // success.
            var result = RetryHelper.ExecuteWithRetry(() => { calls++; return Response(HttpStatusCode.OK); }, ref error, Graph.Logger("retry-stop"), Graph.Status("retry-stop", StatusEnum.STOPPING), 3, 10);
            Assert.Equal(0, calls);
            Assert.False(result.IsSuccessful);
        }
    }
}
