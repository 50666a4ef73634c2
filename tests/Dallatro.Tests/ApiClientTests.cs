/*
 * Checks how ApiClient.SeatsAsync turns each HTTP answer into an ApiResult status and message. It
 * points DALLATRO_API_URL at an HttpListener on a free loopback port and answers the one request
 * by hand. The field keeps the variable's prior value when the instance is built, and Dispose puts
 * it back, since xUnit builds a fresh instance for each test and disposes it afterwards.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Dallatro.Core;
using Xunit;

namespace Dallatro.Tests
{
    /// <summary>How the app reads each answer of the server, through a real request to a listener here.</summary>
    public class ApiClientTests : IDisposable
    {
        private readonly string _server = Environment.GetEnvironmentVariable("DALLATRO_API_URL");

        public void Dispose() { Environment.SetEnvironmentVariable("DALLATRO_API_URL", _server); }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused port, which is read back and then released.
        /// The listener, or the unreachable call, uses that number afterwards, and nothing holds it
        /// open in between.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Each row gives the status code and body sent, the expected status, and the expected
        /// message, or null where the message is not checked. For 401 and 409 the message comes
        /// from the body's error field. A 401 with an empty body, a 402 and a 429 give fixed texts,
        /// and a 500 gives a text naming the code. A 200 body that is not JSON is BadResponse.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"seatLimit\":3}", ApiStatus.Ok, null)]
        [InlineData(200, "not json", ApiStatus.BadResponse, null)]
        [InlineData(401, "{\"error\":\"Key revoked.\"}", ApiStatus.Unauthorized, "Key revoked.")]
        [InlineData(401, "", ApiStatus.Unauthorized, "That licence key was not recognised.")]
        [InlineData(402, "", ApiStatus.PaymentRequired, "Your subscription has ended.")]
        [InlineData(409, "{\"error\":\"All 3 seats are in use.\"}", ApiStatus.SeatLimit, "All 3 seats are in use.")]
        [InlineData(429, "{\"error\":\"slow down\"}", ApiStatus.RateLimited, "Too many checks. Try again in a minute.")]
        [InlineData(500, "<html>", ApiStatus.ServerError, "Dallatro returned 500.")]
        public async Task EachAnswerHasItsStatusAndMessage(int code, string body, ApiStatus status, string message)
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Environment.SetEnvironmentVariable("DALLATRO_API_URL", url);
                // The call is started before the listener is awaited, so the request is already in
                // flight when GetContextAsync hands it over. Awaiting the call first would wait on
                // a response nobody sends.
                Task<ApiResult<SeatsResponse>> call = ApiClient.SeatsAsync("mntm_key");

                HttpListenerContext context = await listener.GetContextAsync();
                Assert.Equal("/api/licence/seats", context.Request.Url.AbsolutePath);
                Assert.Equal("Bearer mntm_key", context.Request.Headers["Authorization"]);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = code;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Closing the response ends it, which lets the pending call complete.
                context.Response.Close();

                ApiResult<SeatsResponse> result = await call;
                Assert.Equal(status, result.Status);
                // A seatLimit of 3 matches the body of the only Ok row.
                if (status == ApiStatus.Ok) Assert.Equal(3, result.Value.seatLimit);
                if (message != null) Assert.Equal(message, result.Message);
            }
        }

        [Fact]
        public async Task NothingListeningIsUnreachable()
        {
            // The port came free when FreePort stopped its probe, so the connection is refused and
            // the awaited call returns an Unreachable result.
            Environment.SetEnvironmentVariable("DALLATRO_API_URL", "http://127.0.0.1:" + FreePort());

            ApiResult<SeatsResponse> result = await ApiClient.SeatsAsync("mntm_key");

            Assert.Equal(ApiStatus.Unreachable, result.Status);
        }
    }
}
