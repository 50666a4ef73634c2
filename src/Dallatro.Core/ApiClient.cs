/*
 * Turns each licensing request into an ApiResult instead of an exception. ClaimAsync, ReleaseAsync
 * and SeatsAsync build a path and an optional JSON body, then pass them to SendAsync. SendAsync
 * adds the key as a Bearer token, sends the request through one shared HttpClient and hands the
 * status code and body text to Interpret. Interpret turns a 200 into a deserialised value and any
 * other code into a status, using the server's own error text when ServerMessage finds one.
 * Timeouts, network failures and other exceptions while sending come back as Unreachable. The
 * plain classes below give the shape of each request and response body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Dallatro.Core
{
    /// <summary>The outcome of one call to the licensing server.</summary>
    public sealed class ApiResult<T>
    {
        public ApiStatus Status { get; internal set; }
        public T Value { get; internal set; }
        public string Message { get; internal set; }
        /// <summary>
        /// A result counts as Ok only when its status is Ok and it has a value. Fail never sets
        /// Value, so it stays null and Ok is false.
        /// </summary>
        public bool Ok { get { return Status == ApiStatus.Ok && Value != null; } }
    }

    /// <summary>Talks to the Dallatro server to exchange a licence key for seat records.</summary>
    internal static class ApiClient
    {
        /// <summary>
        /// Used whenever DALLATRO_API_URL is unset or only whitespace.
        /// </summary>
        private const string DefaultBaseUrl = "https://licensing.example";
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Built once when the class is first used, so every request shares its timeout and default
        /// headers.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();

        /// <summary>The server address, which an environment variable may override.</summary>
        public static string BaseUrl
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable("DALLATRO_API_URL");
                return (string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured.Trim()).TrimEnd('/');
            }
        }

        private static HttpClient CreateClient()
        {
            // Adds TLS 1.2 to the protocols already enabled, keeping the others. A platform that
            // refuses the setting throws NotSupportedException, which is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { }

            HttpClient client = new HttpClient { Timeout = Timeout };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Dallatro/" + AppVersion + " (+https://licensing.example)");
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        private static string AppVersion
        {
            get
            {
                Version version = typeof(ApiClient).Assembly.GetName().Version;
                return version != null ? version.ToString(3) : "0.0.0";
            }
        }

        public static Task<ApiResult<ClaimResponse>> ClaimAsync(string key, ClaimRequest request)
        {
            // Json.Serialize runs before SendAsync's try block, so a failure to serialise reaches
            // the caller as an exception rather than a result.
            return SendAsync<ClaimResponse>(HttpMethod.Post, "/api/licence/record", key, Json.Serialize(request));
        }

        public static Task<ApiResult<ReleaseResponse>> ReleaseAsync(string key, string pcId)
        {
            return SendAsync<ReleaseResponse>(HttpMethod.Post, "/api/licence/release", key, Json.Serialize(new ReleaseRequest { pcId = pcId }));
        }

        public static Task<ApiResult<SeatsResponse>> SeatsAsync(string key)
        {
            // Passing null stops SendAsync from attaching any content to the GET.
            return SendAsync<SeatsResponse>(HttpMethod.Get, "/api/licence/seats", key, null);
        }

        private static async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, string key, string body) where T : class
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(method, BaseUrl + path))
                {
                    // The licence key itself is the credential on every call.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                    if (body != null)
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                    // The response is disposed once its body has been read, which returns its
                    // connection to the shared client.
                    using (HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false))
                    {
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return Interpret<T>(response.StatusCode, text);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its 15-second Timeout as a TaskCanceledException.
                return Fail<T>(ApiStatus.Unreachable, "Timed out contacting Dallatro.");
            }
            catch (HttpRequestException)
            {
                return Fail<T>(ApiStatus.Unreachable, "Could not reach Dallatro. Check your internet connection and try again.");
            }
            catch (Exception ex)
            {
                // Any other failure also maps to Unreachable and shows the exception's own
                // message.
                return Fail<T>(ApiStatus.Unreachable, ex.Message);
            }
        }

        private static ApiResult<T> Interpret<T>(HttpStatusCode status, string text) where T : class
        {
            int code = (int)status;
            // Only exactly 200 counts as success. Other 2xx codes such as 204 fall through to the
            // default ServerError branch.
            if (code == 200)
            {
                try
                {
                    T value = Json.Deserialize<T>(text);
                    // If deserialising gives null, the result is BadResponse rather than Ok with
                    // no value.
                    if (value == null) return Fail<T>(ApiStatus.BadResponse, "Empty response.");
                    return new ApiResult<T> { Status = ApiStatus.Ok, Value = value };
                }
                catch (Exception ex)
                {
                    return Fail<T>(ApiStatus.BadResponse, ex.Message);
                }
            }

            // For 401, 402, 409 and any other code the server's error text is preferred, with the
            // fixed wording used only when there is none.
            string message = ServerMessage(text);
            switch (code)
            {
                case 401: return Fail<T>(ApiStatus.Unauthorized, message ?? "That licence key was not recognised.");
                case 402: return Fail<T>(ApiStatus.PaymentRequired, message ?? "Your subscription has ended.");
                case 409: return Fail<T>(ApiStatus.SeatLimit, message ?? "This licence covers all of its PCs.");
                // 429 always uses the fixed message and ignores any server text.
                case 429: return Fail<T>(ApiStatus.RateLimited, "Too many checks. Try again in a minute.");
                default: return Fail<T>(ApiStatus.ServerError, message ?? "Dallatro returned " + code + ".");
            }
        }

        private static string ServerMessage(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                ErrorResponse error = Json.Deserialize<ErrorResponse>(text);
                // Missing, blank or unparseable error text all return null, so the caller's
                // fallback message applies.
                return error == null || string.IsNullOrWhiteSpace(error.error) ? null : error.error;
            }
            catch (Exception) { return null; }
        }

        private static ApiResult<T> Fail<T>(ApiStatus status, string message) where T : class
        {
            return new ApiResult<T> { Status = status, Message = message };
        }
    }

    internal sealed class TerminalDto
    {
        public string id { get; set; }
        public string platform { get; set; }
        public string label { get; set; }
    }

    internal sealed class ClaimRequest
    {
        public string pcId { get; set; }
        public string pcLabel { get; set; }
        public TerminalDto[] terminals { get; set; }
    }

    internal sealed class SeatCountDto
    {
        public int used { get; set; }
        public int limit { get; set; }
    }

    internal sealed class ClaimResponse
    {
        public string record { get; set; }
        public string licenceId { get; set; }
        public long issuedAt { get; set; }
        public long until { get; set; }
        public string[] slugs { get; set; }
        public int terminals { get; set; }
        public SeatCountDto seats { get; set; }
    }

    internal sealed class SeatDto
    {
        public string id { get; set; }
        public string pcId { get; set; }
        public string label { get; set; }
        public string createdAt { get; set; }
        public string lastRenewAt { get; set; }
    }

    internal sealed class SeatsResponse
    {
        public string email { get; set; }
        public int seatLimit { get; set; }
        public long? paidUntil { get; set; }
        public string[] slugs { get; set; }
        public SeatDto[] seats { get; set; }
    }

    internal sealed class ReleaseRequest
    {
        public string pcId { get; set; }
    }

    internal sealed class ReleaseResponse
    {
        public bool released { get; set; }
        public bool wasHeld { get; set; }
        public SeatCountDto seats { get; set; }
    }

    internal sealed class ErrorResponse
    {
        public string error { get; set; }
        /// <summary>
        /// Extra fields the server may send with an error. ServerMessage reads only the error
        /// field.
        /// </summary>
        public int seatLimit { get; set; }
        public int activeCount { get; set; }
    }
}
