/*
 * Wraps a cloud POS REST API: it gets and caches a bearer token, posts session requests, fetches
 * transaction results and pairs a POS to get a secret. PostAsync and GetTransactionAsync build a
 * request with a token from GetTokenAsync and pass it to SendAsync. SendAsync logs the reply and,
 * on 401, clears the cached token so the next call fetches a new one. _token and _tokenExpiryUtc
 * are shared by GetTokenAsync and InvalidateToken under _tokenLock. PairAsync calls the auth
 * endpoint directly, without a token, and returns the secret from its response.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LinklyTcpRestBridge
{
    internal sealed class LinklyRestClient
    {
        private readonly BridgeConfig _config;
        private readonly DebugLogger _debug;
        /// <summary>
        /// One HttpClient instance is reused for every session, token and pairing call this object
        /// makes.
        /// </summary>
        private readonly HttpClient _http = new HttpClient();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly object _tokenLock = new object();
        /// <summary>
        /// Cached bearer token; null or blank means a new token must be requested.
        /// </summary>
        private string _token;
        /// <summary>
        /// UTC time when the cached token lapses, set from the expirySeconds value in the token
        /// response.
        /// </summary>
        private DateTime _tokenExpiryUtc;

        public LinklyRestClient(BridgeConfig config, DebugLogger debug)
        {
            _config = config;
            _debug = debug;
        }

        /// <summary>
        /// A null sessionId gets a fresh GUID, so each such call starts a new session. For example,
        /// method "sendkey" with session "abc" resolves to "v1/sessions/abc/sendkey?async=false"
        /// relative to RestBaseUrl. Because of Uri resolution, a base path that does not end in a
        /// slash loses its last segment.
        /// </summary>
        public async Task<ApiResult> PostAsync(string method, Dictionary<string, object> request, string sessionId = null)
        {
            sessionId = sessionId ?? Guid.NewGuid().ToString("D");
            var uri = new Uri(new Uri(_config.RestBaseUrl), "v1/sessions/" + sessionId + "/" + method + "?async=false");
            var wrapper = new Dictionary<string, object> { { "request", RestJson.ToRequestObject(request) } };
            var body = _json.Serialize(wrapper);
            var result = await SendPostAsync(uri, body).ConfigureAwait(false);
            // A 400 whose body contains both "Request" and "null" (any case) is resent once. The
            // retry wraps the same fields under a PascalCase "Request" key and keeps the same URI
            // and session. A second failure is returned as is.
            if (result.StatusCode == 400 && (result.Body ?? "").IndexOf("Request", StringComparison.OrdinalIgnoreCase) >= 0 && (result.Body ?? "").IndexOf("null", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var pascalWrapper = new Dictionary<string, object> { { "Request", RestJson.ToPascalRequestObject(request) } };
                var pascalBody = _json.Serialize(pascalWrapper);
                _debug.Write("REST RETRY", "Retrying with Pascal Request wrapper after request binding error.");
                result = await SendPostAsync(uri, pascalBody).ConfigureAwait(false);
            }
            return result;
        }

        private async Task<ApiResult> SendPostAsync(Uri uri, string body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // A token is fetched for each request and may trigger a network call to the token
            // endpoint when the cache is empty or near expiry.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetTokenAsync().ConfigureAwait(false));
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            _debug.Write("REST OUT", request.Method + " " + uri + Environment.NewLine + body);
            return await SendAsync(request).ConfigureAwait(false);
        }

        public async Task<ApiResult> GetTransactionAsync(string sessionId)
        {
            var uri = new Uri(new Uri(_config.RestBaseUrl), "v1/sessions/" + sessionId + "/transaction?async=false");
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetTokenAsync().ConfigureAwait(false));
            _debug.Write("REST OUT", request.Method + " " + uri);
            return await SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts a key press into an existing session. Null data is sent as an empty string, and a
        /// null sessionId makes PostAsync start a new session.
        /// </summary>
        public Task<ApiResult> SendKeyAsync(string sessionId, string key, string data)
        {
            var request = new Dictionary<string, object>
            {
                { "Key", key },
                { "Data", data ?? "" }
            };
            return PostAsync("sendkey", request, sessionId);
        }

        public async Task<string> PairAsync(string username, string password, string pairCode)
        {
            var uri = new Uri(new Uri(_config.AuthBaseUrl), "v1/pairing/cloudpos");
            var payload = new Dictionary<string, object> { { "username", username }, { "password", password }, { "paircode", pairCode } };
            var body = _json.Serialize(payload);
            var request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            // The username, password and pair code are logged only as placeholders.
            _debug.Write("PAIRING OUT", "POST " + uri + Environment.NewLine + "{username:<redacted>,password:<redacted>,paircode:<redacted>}");
            var response = await _http.SendAsync(request).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            _debug.Write("PAIRING IN", ((int)response.StatusCode) + " " + response.ReasonPhrase + Environment.NewLine + RedactSecret(responseBody));
            // A non-success status throws and carries the raw response body in the message.
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("Pairing failed: " + (int)response.StatusCode + " " + responseBody);
            }
            var values = _json.Deserialize<Dictionary<string, object>>(responseBody);
            // A missing, null or blank secret is treated as a failed pairing.
            if (values == null || !values.ContainsKey("secret") || string.IsNullOrWhiteSpace(Convert.ToString(values["secret"])))
            {
                throw new InvalidOperationException("Pairing response did not contain a secret.");
            }
            return Convert.ToString(values["secret"]);
        }

        /// <summary>
        /// Returns null or whitespace input unchanged. JSON objects are re-serialized with only the
        /// secret field masked. Anything that fails to parse as a JSON object is logged as a fixed
        /// placeholder, so secrets in malformed bodies are not written out.
        /// </summary>
        private static string RedactSecret(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return body;
            try
            {
                var serializer = new JavaScriptSerializer();
                var values = serializer.Deserialize<Dictionary<string, object>>(body);
                if (values != null && values.ContainsKey("secret")) values["secret"] = "<redacted>";
                return serializer.Serialize(values);
            }
            catch
            {
                return "<non-json pairing response>";
            }
        }

        private async Task<ApiResult> SendAsync(HttpRequestMessage request)
        {
            var response = await _http.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            _debug.Write("REST IN", ((int)response.StatusCode) + " " + response.ReasonPhrase + Environment.NewLine + body);
            // A 401 drops the cached token but still returns the failed result. The caller sees
            // the error, and only later calls obtain a new token.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                InvalidateToken();
            }
            return ApiResult.FromHttp((int)response.StatusCode, response.IsSuccessStatusCode, body, response.ReasonPhrase);
        }

        /// <summary>
        /// A cached token is reused only while more than three minutes remain. For example, if it
        /// expires at 10:05 and it is now 10:03, then 10:06 &gt; 10:05 is false, so a new token is
        /// requested. The lock is not held during the network call, so concurrent callers can each
        /// request a token, and the last one stored wins.
        /// </summary>
        private async Task<string> GetTokenAsync()
        {
            lock (_tokenLock)
            {
                if (!string.IsNullOrWhiteSpace(_token) && _tokenExpiryUtc > DateTime.UtcNow.AddMinutes(3))
                {
                    return _token;
                }
            }

            var uri = new Uri(new Uri(_config.AuthBaseUrl), "v1/tokens/cloudpos");
            var payload = new Dictionary<string, object>
            {
                { "secret", _config.Secret },
                { "posName", _config.PosName },
                { "posVersion", _config.PosVersion },
                { "posId", _config.PosId },
                { "posVendorId", _config.PosVendorId }
            };

            var body = _json.Serialize(payload);
            var request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            _debug.Write("TOKEN OUT", "POST " + uri + Environment.NewLine + "{secret:<redacted>,posName:" + _config.PosName + ",posVersion:" + _config.PosVersion + ",posId:" + _config.PosId + ",posVendorId:" + _config.PosVendorId + "}");
            HttpResponseMessage httpResponse;
            try
            {
                httpResponse = await _http.SendAsync(request).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Transport failures are logged and then rethrown unchanged to the caller.
                _debug.Write("TOKEN ERROR", ex.ToString());
                throw;
            }
            var responseBody = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!httpResponse.IsSuccessStatusCode)
            {
                _debug.Write("TOKEN IN", ((int)httpResponse.StatusCode) + " " + httpResponse.ReasonPhrase + Environment.NewLine + responseBody);
                throw new InvalidOperationException("Token request failed: " + (int)httpResponse.StatusCode + " " + responseBody);
            }

            var values = _json.Deserialize<Dictionary<string, object>>(responseBody);
            // The response must have a "token" key; otherwise the indexer throws.
            var token = Convert.ToString(values["token"]);
            // If the response has no expirySeconds, the token is given one hour (3600 seconds).
            var expirySeconds = values.ContainsKey("expirySeconds") ? Convert.ToInt32(values["expirySeconds"]) : 3600;
            _debug.Write("TOKEN IN", ((int)httpResponse.StatusCode) + " " + httpResponse.ReasonPhrase + Environment.NewLine + "{token:<redacted>,expirySeconds:" + expirySeconds + "}");
            lock (_tokenLock)
            {
                _token = token;
                // Expiry is counted from when the response is processed, so the stored lifetime is
                // slightly longer than the server's.
                _tokenExpiryUtc = DateTime.UtcNow.AddSeconds(expirySeconds);
            }
            return token;
        }

        private void InvalidateToken()
        {
            lock (_tokenLock)
            {
                _token = null;
                // MinValue makes the expiry check in GetTokenAsync fail, even if _token were set
                // again without a new expiry.
                _tokenExpiryUtc = DateTime.MinValue;
            }
        }
    }
}
