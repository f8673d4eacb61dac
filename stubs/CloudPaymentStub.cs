// Stand-in for the cloud payment REST service and its sign-in (pairing and tokens). It is not that
// service and drives no terminal: it listens on 127.0.0.1, serves only the calls LinklyRestClient
// makes, and computes every answer from the request. Start: CloudPaymentStub.exe [port] [delayMs]
// (defaults 5080 and 5000; delayMs is how long a transaction waits before it answers).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CloudPaymentStub
{
    public sealed class CloudStub
    {
        private readonly HttpListener _http = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, Dictionary<string, object>> _kept = new ConcurrentDictionary<string, Dictionary<string, object>>();
        private readonly ConcurrentDictionary<string, ManualResetEventSlim> _cancels = new ConcurrentDictionary<string, ManualResetEventSlim>();
        private int _stan;

        public int DelayMs { get; set; }
        public int TokenExpirySeconds { get; set; } = 3600;
        /// <summary>Binds only a Pascal-case "Request" wrapper, as a service with case-sensitive binding does.</summary>
        public bool BindsPascalOnly { get; set; }

        public CloudStub(int port, int delayMs)
        {
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            DelayMs = delayMs;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            int delay = args.Length > 1 ? int.Parse(args[1]) : 5000;
            new CloudStub(port, delay).Start();
            Console.WriteLine("Cloud payment stub on http://127.0.0.1:{0}/ (transaction delay {1} ms)", port, delay);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _http.Start();
            Task.Run(async () =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _http.GetContextAsync().ConfigureAwait(false); }
                    catch { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop() { _http.Close(); }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            object answer;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
                var data = string.IsNullOrWhiteSpace(body) ? new Dictionary<string, object>() : _json.Deserialize<Dictionary<string, object>>(body);
                answer = Route(context.Request, data, ref status);
            }
            catch (Exception ex)
            {
                status = 500;
                answer = Message(ex.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(_json.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object Route(HttpListenerRequest http, Dictionary<string, object> data, ref int status)
        {
            var body = Ci(data);
            var path = http.Url.AbsolutePath.Trim('/');
            if (path == "v1/pairing/cloudpos")
            {
                if (new[] { "username", "password", "paircode" }.Any(k => string.IsNullOrWhiteSpace(Text(body, k))))
                {
                    status = 400;
                    return Message("username, password and paircode are required");
                }
                // Any non-blank username, password and pair code gets a fresh secret here. The
                // real pairing service checks those credentials.
                return new Dictionary<string, object> { { "secret", Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N") } };
            }
            if (path == "v1/tokens/cloudpos")
            {
                if (string.IsNullOrWhiteSpace(Text(body, "secret"))) { status = 401; return Message("secret is required"); }
                var token = Guid.NewGuid().ToString("N");
                // Tokens stay valid here until the stub stops, whatever expirySeconds says. The
                // real service ends a token after its expiry.
                _tokens[token] = true;
                return new Dictionary<string, object> { { "token", token }, { "expirySeconds", TokenExpirySeconds } };
            }

            var parts = path.Split('/');
            if (parts.Length != 4 || parts[0] != "v1" || parts[1] != "sessions") { status = 404; return Message("not found: " + path); }
            var auth = http.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !_tokens.ContainsKey(auth.Substring(7))) { status = 401; return Message("unknown token"); }
            string sessionId = parts[2], method = parts[3].ToLowerInvariant();
            if (http.HttpMethod == "GET" && method == "transaction")
            {
                Dictionary<string, object> kept;
                if (_kept.TryGetValue(sessionId, out kept)) return kept;
                status = 404;
                return Message("no transaction for session " + sessionId);
            }

            var request = (BindsPascalOnly ? (data.ContainsKey("Request") ? data["Request"] : null) : Value(body, "request")) as Dictionary<string, object>;
            if (request == null) { status = 400; return Message("The Request field is required: Request was null."); }
            request = Ci(request);
            var response = new Dictionary<string, object> { { "merchant", Text(request, "merchant") } };
            switch (method)
            {
                case "transaction":
                    return Transaction(sessionId, request, response);
                case "sendkey":
                    if (Text(request, "key") == "0") _cancels.GetOrAdd(sessionId, k => new ManualResetEventSlim()).Set();
                    return Answer(response, true, "KEY " + Text(request, "key") + " SENT");
                case "reprintreceipt":
                    var original = _kept.Values.Select(k => (Dictionary<string, object>)k["response"])
                        .LastOrDefault(r => Text(r, "txnRef").Trim() == Text(request, "originalTxnRef").Trim());
                    if (original == null) return Answer(response, false, "NO RECEIPT");
                    response["receipt"] = original["receipt"];
                    return Answer(response, true, "REPRINT OK");
                case "logon":
                case "settlement":
                case "status":
                case "querycard":
                case "configuremerchant":
                    return Answer(response, true, method.ToUpperInvariant() + " OK");
                default:
                    status = 404;
                    return Message("unknown method " + method);
            }
        }

        private Dictionary<string, object> Transaction(string sessionId, Dictionary<string, object> request, Dictionary<string, object> response)
        {
            // A key "0" sent to this session, before or while it waits, cancels it.
            bool cancelled = _cancels.GetOrAdd(sessionId, k => new ManualResetEventSlim()).Wait(DelayMs);
            _cancels.TryRemove(sessionId, out _);
            foreach (var key in new[] { "txnType", "amtPurchase", "amtCash", "txnRef", "purchaseAnalysisData" })
            {
                if (request.ContainsKey(key)) response[key] = request[key];
            }
            long amount = Number(request, "amtPurchase") + Number(request, "amtCash");
            bool approved = !cancelled && amount > 0;
            var random = new Random(Guid.NewGuid().GetHashCode());
            response["authCode"] = random.Next(0, 1000000).ToString("000000");
            response["stan"] = Interlocked.Increment(ref _stan);
            response["rrn"] = DateTime.Now.ToString("yyMMdd") + random.Next(0, 1000000).ToString("000000");
            response["caid"] = "STUBMERCHANT001";
            response["catid"] = "STUB0001";
            response["date"] = DateTime.Now.ToString("s");
            string text = cancelled ? "OPERATOR CANCELLED" : approved ? "APPROVED" : "DECLINED";
            response["receipt"] = string.Join("\r\n", "CLOUD PAYMENT STUB", "TYPE " + Text(request, "txnType"),
                "AMOUNT $" + (amount / 100m).ToString("0.00"), "REF " + Text(request, "txnRef").Trim(), text);
            var answer = Answer(response, approved, text, cancelled ? "TM" : approved ? "00" : "05");
            _kept[sessionId] = answer;
            return answer;
        }

        private static Dictionary<string, object> Answer(Dictionary<string, object> response, bool success, string text, string code = null)
        {
            response["success"] = success;
            response["responseCode"] = code ?? (success ? "00" : "99");
            response["responseText"] = text;
            return new Dictionary<string, object> { { "response", response } };
        }

        private static Dictionary<string, object> Message(string text) { return new Dictionary<string, object> { { "message", text } }; }

        private static Dictionary<string, object> Ci(Dictionary<string, object> source)
        {
            return new Dictionary<string, object>(source, StringComparer.OrdinalIgnoreCase);
        }

        private static object Value(Dictionary<string, object> data, string key) { return data.ContainsKey(key) ? data[key] : null; }

        private static string Text(Dictionary<string, object> data, string key) { return Convert.ToString(Value(data, key)) ?? ""; }

        private static long Number(Dictionary<string, object> data, string key)
        {
            long value;
            return long.TryParse(Text(data, key), out value) ? value : 0;
        }
    }
}
