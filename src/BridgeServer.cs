/*
 * Runs a TCP bridge: point-of-sale clients send framed fixed-width messages, and each message is
 * answered with a fixed-width reply, mostly built from a call to a REST service. RunAsync accepts
 * clients until Stop is called and serves each one on its own task, which reads one message,
 * dispatches on its first character, and writes the reply before reading the next. Baskets sent
 * with X are held in memory and attached to a later M transaction whose SKU matches the basket id.
 * A transaction with a POS reference is saved in the store, so N can look up its REST session
 * again. Events report log lines and the start and end of each payment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LinklyTcpRestBridge {
    internal sealed class BridgeServer
    {
        private readonly BridgeConfig _config;
        private readonly LinklyRestClient _rest;
        private readonly DebugLogger _debug;
        private readonly TransactionLogger _transactionLog;
        private readonly TransactionStore _store;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        /// <summary>
        /// Baskets keyed by their JSON "id". The dictionary is concurrent because every client runs
        /// on its own task. A later basket with the same id replaces the earlier one.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, object>> _baskets = new ConcurrentDictionary<string, Dictionary<string, object>>();
        private TcpListener _listener;
        public event Action<string> Log;
        public event Action<PaymentProgressEventArgs> PaymentStarted;
        public event Action<PaymentProgressEventArgs> PaymentCompleted;

        public BridgeServer(BridgeConfig config)
        {
            _config = config;
            _debug = new DebugLogger(config);
            _transactionLog = new TransactionLogger(config);
            _rest = new LinklyRestClient(config, _debug);
            _store = new TransactionStore(config.TransactionStorePath);
        }

        /// <summary>
        /// Cancelling the token ends the accept and read loops. Stopping the listener makes a
        /// pending AcceptTcpClientAsync throw, which RunAsync treats as the signal to exit.
        /// </summary>
        public void Stop()
        {
            _stop.Cancel();
            if (_listener != null) _listener.Stop();
        }

        public async Task RunAsync()
        {
            _listener = new TcpListener(IPAddress.Parse(_config.ListenAddress), _config.ListenPort);
            _listener.Start();
            WriteLog("Listening on {0}:{1}", _config.ListenAddress, _config.ListenPort);
            WriteLog("REST environment: {0}", _config.Environment);
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                // Accept failures after Stop end the loop quietly. A SocketException while not
                // stopping is rethrown and ends RunAsync with that error.
                try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { if (_stop.IsCancellationRequested) break; throw; }
                // Not awaited, so clients are served concurrently and the loop goes straight back
                // to accepting. Exceptions thrown inside HandleClientAsync are not observed here.
                _ = Task.Run(() => HandleClientAsync(client, _stop.Token));
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken token)
        {
            using (client)
            {
                // The setting is in seconds and the socket wants milliseconds; for example, 30
                // becomes 30000.
                client.ReceiveTimeout = _config.SocketTimeoutSeconds * 1000;
                client.SendTimeout = _config.SocketTimeoutSeconds * 1000;
                var remote = client.Client.RemoteEndPoint;
                WriteLog("POS connected: {0}", remote);
                using (var stream = client.GetStream())
                {
                    // Strict request/reply per connection: the next frame is not read until the
                    // reply to the current one is written. A null frame or an EndOfStreamException
                    // ends the session.
                    while (!token.IsCancellationRequested && client.Connected)
                    {
                        string content;
                        try { content = await TcpFrame.ReadContentAsync(stream, token).ConfigureAwait(false); }
                        catch (EndOfStreamException) { break; }
                        if (content == null) break;
                        _debug.Write("TCP IN", content);
                        // DispatchAsync catches handler exceptions, so a failing request yields a
                        // failure reply rather than closing the connection.
                        var response = await DispatchAsync(content).ConfigureAwait(false);
                        _debug.Write("TCP OUT", response);
                        var buffer = TcpFrame.Build(response);
                        await stream.WriteAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                    }
                }
            }
        }

        private async Task<string> DispatchAsync(string content)
        {
            // The first character of the message selects the handler, and the same value is echoed
            // back as the command field of the reply.
            var command = Fixed.Get(content, 0, 1, " ");
            try
            {
                switch (command)
                {
                    case "M": return await HandleTransactionAsync(content).ConfigureAwait(false);
                    case "X": return HandleBasket(content);
                    // Y is answered locally with success, without any REST call.
                    case "Y": return SimpleSuccess("Y", "OK");
                    case "N": return await HandleGetLastTransactionAsync(content).ConfigureAwait(false);
                    case "G":
                        {
                            var result = await _rest.PostAsync("logon", TcpMapper.ToLogonRequest(content), null).ConfigureAwait(false);
                            return SimpleResponse("G", result);
                        }
                    case "P":
                        {
                            var result = await _rest.PostAsync("settlement", TcpMapper.ToSettlementRequest(content), null).ConfigureAwait(false);
                            return SimpleResponse("P", result);
                        }
                    case "K":
                        {
                            var result = await _rest.PostAsync("status", TcpMapper.ToStatusRequest(content), null).ConfigureAwait(false);
                            return SimpleResponse("K", result);
                        }
                    case "J":
                        {
                            var result = await _rest.PostAsync("querycard", TcpMapper.ToQueryCardRequest(content), null).ConfigureAwait(false);
                            return SimpleResponse("J", result);
                        }
                    case "1":
                        {
                            var result = await _rest.PostAsync("configuremerchant", TcpMapper.ToConfigureMerchantRequest(content), null).ConfigureAwait(false);
                            return SimpleResponse("1", result);
                        }
                    case "C":
                        {
                            var result = await _rest.PostAsync("reprintreceipt", TcpMapper.ToReprintReceiptRequest(content), null).ConfigureAwait(false);
                            return HandleReprintReceipt(result);
                        }
                    default:
                        return GenericFailure(command, "UNSUPPORTED COMMAND");
                }
            }
            catch (Exception ex)
            {
                WriteLog("{0}", ex.ToString());
                _debug.Write("ERROR", ex.ToString());
                return GenericFailure(command, "BRIDGE ERROR");
            }
        }

        private async Task<string> HandleTransactionAsync(string content)
        {
            var request = TcpMapper.ToTransactionRequest(content);
            // The POS reference is the 16 characters from offset 31, trimmed. When it is blank,
            // the transaction is not stored and cannot be found later by reference.
            var posReference = Fixed.Get(content, 31, 16, "").Trim();
            var sku = GetPadValue(request, "SKU");
            // The basket is attached only if the SKU in the purchase analysis data equals the id
            // of a basket already received through X.
            if (!string.IsNullOrWhiteSpace(sku) && _baskets.TryGetValue(sku, out var basket)) request["Basket"] = basket;
            // Each transaction gets a new GUID. It serves as the REST session id and as the key in
            // both events, so listeners can pass it to CancelSessionAsync.
            var sessionId = Guid.NewGuid().ToString("D");
            RaisePaymentStarted(sessionId, request);
            ApiResult result = null;
            // The finally block ensures PaymentCompleted fires even if PostAsync throws; in that
            // case the result is null. The exception then reaches DispatchAsync, so the store and
            // the transaction log are skipped.
            try { result = await _rest.PostAsync("transaction", request, sessionId).ConfigureAwait(false); }
            finally { RaisePaymentCompleted(sessionId, request, result); }
            if (!string.IsNullOrWhiteSpace(posReference)) _store.Put(posReference, sessionId, result);
            _transactionLog.Write("POS", request, result);
            return TcpMapper.ToTransactionResponse("M", result);
        }

        /// <summary>
        /// Sends key "0" to the REST session with this id, using a session id taken from the
        /// payment events.
        /// </summary>
        public Task<ApiResult> CancelSessionAsync(string sessionId) { return _rest.SendKeyAsync(sessionId, "0", ""); }

        private string HandleBasket(string content)
        {
            // The second character is echoed back in the one-character slot of the reply.
            var number = content.Length > 1 ? content.Substring(1, 1) : "";
            // The JSON body starts at the first '{'. With no brace, nothing is stored and the
            // reply is still OK.
            var jsonStart = content.IndexOf('{');
            if (jsonStart >= 0)
            {
                try
                {
                    var serializer = new JavaScriptSerializer();
                    var basket = serializer.Deserialize<Dictionary<string, object>>(content.Substring(jsonStart));
                    var id = basket.GetString("id", "");
                    // A basket whose id is blank parses without error but is not stored, and the
                    // reply is still OK.
                    if (!string.IsNullOrWhiteSpace(id)) _baskets[id] = basket;
                    _debug.Write("BASKET", "stored id=" + id);
                }
                catch (Exception ex)
                {
                    _debug.Write("BASKET ERROR", ex.ToString());
                    return GenericFailure("X", "BAD BASKET");
                }
            }
            // For example, "X1{...}" gives "X1100" followed by "OK" padded to 20 characters. The
            // second character takes the slot where SimpleSuccess puts a space.
            return "X" + Fixed.Field(number, 1) + "100" + Fixed.Field("OK", 20);
        }

        /// <summary>
        /// Reads a key from the nested PurchaseAnalysisData dictionary. If that entry is missing or
        /// is not a dictionary, the result is "".
        /// </summary>
        private static string GetPadValue(Dictionary<string, object> request, string key) { var pad = request.ContainsKey("PurchaseAnalysisData") ? request["PurchaseAnalysisData"] as Dictionary<string, object> : null; return pad == null ? "" : pad.GetString(key, ""); }
        private async Task<string> HandleGetLastTransactionAsync(string content) {
            // Here the reference is the 16 characters from offset 6. A blank reference falls back
            // to the most recently stored record.
            var posReference = Fixed.Get(content, 6, 16, "").Trim();
            var record = string.IsNullOrWhiteSpace(posReference) ? _store.Last() : _store.Get(posReference);
            // No record, or a record without a session id, returns a failure reply without
            // contacting the REST service.
            if (record == null || string.IsNullOrWhiteSpace(record.SessionId)) return TcpMapper.ToGetLastTransactionResponse(ApiResult.Failed("NO LAST TXN"), false);
            var result = await _rest.GetTransactionAsync(record.SessionId).ConfigureAwait(false);
            return TcpMapper.ToGetLastTransactionResponse(result, true);
        }
        /// <summary>
        /// Layout: command, a space, a one-character success flag, a two-character response code,
        /// and 20 characters of text. Fields missing from the JSON fall back on the HTTP outcome:
        /// "00"/"OK" on success, otherwise "99" and the error text.
        /// </summary>
        private static string SimpleResponse(string command, ApiResult result) {
            var resp = result.Response;
            return command + " " + Fixed.BoolFlag(resp.GetBool("Success", result.HttpSuccess)) + Fixed.Field(resp.GetString("ResponseCode", result.HttpSuccess ? "00" : "99"), 2) + Fixed.Field(resp.GetString("ResponseText", result.HttpSuccess ? "OK" : result.ErrorText), 20);
        }
        /// <summary>
        /// Same header as SimpleResponse with command C, followed by the receipt text taken from
        /// the response.
        /// </summary>
        private static string HandleReprintReceipt(ApiResult result) { var resp = result.Response; return "C " + Fixed.BoolFlag(resp.GetBool("Success", result.HttpSuccess)) + Fixed.Field(resp.GetString("ResponseCode", result.HttpSuccess ? "00" : "99"), 2) + Fixed.Field(resp.GetString("ResponseText", result.HttpSuccess ? "OK" : result.ErrorText), 20) + resp.GetReceiptText(); }
        /// <summary>
        /// Follows the SimpleResponse layout with "0" in the flag slot and code "99". SimpleSuccess
        /// below uses "1" and "00".
        /// </summary>
        private static string GenericFailure(string command, string text) { return Fixed.Field(command, 1) + " 099" + Fixed.Field(text, 20); }
        private static string SimpleSuccess(string command, string text) { return Fixed.Field(command, 1) + " 100" + Fixed.Field(text, 20); }
        /// <summary>
        /// Copying the handler to a local means a listener that unsubscribes between the null check
        /// and the call cannot cause a null reference.
        /// </summary>
        private void WriteLog(string format, params object[] args) { var text = string.Format(format, args); Console.WriteLine(text); var handler = Log; if (handler != null) handler(text); }
        /// <summary>
        /// PaymentStarted carries no result; PaymentCompleted below carries the result, or null if
        /// the REST call threw.
        /// </summary>
        private void RaisePaymentStarted(string sessionId, Dictionary<string, object> request) { var handler = PaymentStarted; if (handler != null) handler(new PaymentProgressEventArgs(sessionId, request, null)); }
        private void RaisePaymentCompleted(string sessionId, Dictionary<string, object> request, ApiResult result) { var handler = PaymentCompleted; if (handler != null) handler(new PaymentProgressEventArgs(sessionId, request, result)); }
    }
}
