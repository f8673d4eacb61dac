/*
 * End-to-end tests of till commands. Each builds TestEnv's folder, usually with a cloud stub that
 * answers at once, and starts a BridgeServer from the settings file. It then sends till frames
 * over TCP and checks the fixed-width reply, the transaction log, the store and the debug log. Two
 * tests call LinklyRestClient directly to check token reuse and the retry with a Pascal-case
 * request wrapper.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace LinklyTcpRestBridge.Tests
{
    /// <summary>Each till command over TCP to BridgeServer, which calls the cloud stub.</summary>
    public class TillCommandTests
    {
        [Fact]
        public void PurchaseIsPostedAnsweredStoredAndLogged()
        {
            using (var env = new TestEnv())
            {
                var events = new List<string>();
                var server = env.StartServer();
                // Start fires before any result exists, which the True records, and completion
                // carries the HTTP status; both share one session id.
                server.PaymentStarted += e => events.Add("start " + e.SessionId + " " + (e.Result == null));
                server.PaymentCompleted += e => events.Add("done " + e.SessionId + " " + e.Result.StatusCode);
                var reply = env.Send(TestEnv.Purchase("TILL1", 1234));
                Assert.StartsWith("M0100APPROVED            00P", reply);
                // Offset 44 is the second of the three amounts starting at 35, the purchase.
                Assert.Equal("000001234", reply.Substring(44, 9));
                Assert.Equal("TILL1           ", reply.Substring(68, 16));
                var session = events[0].Split(' ')[1];
                Assert.Equal(new[] { "start " + session + " True", "done " + session + " 200" }, events);
                var log = env.Read("transaction.log");
                // Each payment adds one line to the transaction log.
                Assert.Single(log.Trim().Split('\n'));
                Assert.Contains("\"source\":\"POS\",\"httpStatus\":200,\"httpSuccess\":true,\"txnType\":\"P\",\"merchant\":\"00\",\"amtPurchase\":1234", log);
                Assert.Contains("\"success\":true,\"responseCode\":\"00\",\"responseText\":\"APPROVED\"", log);
                Assert.Equal(session, new TransactionStore(env.Path("transactions.json")).Get("TILL1").SessionId);

                // The stub declines a zero amount, giving success 0 and code 05.
                Assert.StartsWith("M0005DECLINED", env.Send(TestEnv.Purchase("TILL2", 0)));
            }
        }

        [Fact]
        public void StoredBasketIsAttachedToThePaymentWithItsSku()
        {
            using (var env = new TestEnv())
            {
                // DebugMode makes the bridge write the debug log read below.
                File.WriteAllText(env.ConfigPath, "{\"DebugMode\":true}");
                env.StartServer();
                // "X" with JSON stores a basket under its id B77, which the payment's SKU tag
                // later refers to; malformed JSON is answered with 099 BAD BASKET.
                Assert.Equal("X1100OK                  ", env.Send("X1{\"id\":\"B77\",\"Total\":500}"));
                Assert.Equal("X 099BAD BASKET          ", env.Send("X {not json"));
                var reply = env.Send(TestEnv.Purchase("TILL3", 500, "SKU003B77"));
                Assert.EndsWith("009SKU003B77", reply);
                var debug = env.Read("debug.log");
                // The stored basket goes out with lower-camel keys ("Total" becomes "total").
                Assert.Contains("\"basket\":{\"id\":\"B77\",\"total\":500}", debug);
                Assert.DoesNotContain("test-secret-0123456789abcdef", debug);
            }
        }

        [Fact]
        public void HeartbeatAndUnsupportedCommandAreAnsweredLocally()
        {
            // No stub runs, so these replies prove Y and unknown commands never reach the cloud;
            // an empty frame gives a blank command letter.
            using (var env = new TestEnv(stub: false))
            {
                env.StartServer();
                Assert.Equal("Y 100OK                  ", env.Send("Y"));
                Assert.Equal("Z 099UNSUPPORTED COMMAND ", env.Send("Z"));
                Assert.Equal("  099UNSUPPORTED COMMAND ", env.Send(""));
            }
        }

        [Fact]
        public void LastTransactionIsFoundByReferenceOrLatest()
        {
            using (var env = new TestEnv())
            {
                env.StartServer();
                Assert.StartsWith("N00099NO LAST TXN", env.Send("N"));
                var first = env.Send(TestEnv.Purchase("FIRST", 111));
                env.Send(TestEnv.Purchase("SECOND", 222));
                // The reference follows five blanks; the reply matches the one for FIRST, not the
                // latest payment.
                var byRef = env.Send("N     FIRST");
                Assert.Equal("N011" + first.Substring(3), byRef);
                Assert.Equal("000000222", env.Send("N").Substring(45, 9));
                // An unknown reference gives NO LAST TXN rather than the latest payment.
                Assert.StartsWith("N00099NO LAST TXN", env.Send("N     UNKNOWN"));
            }
        }

        [Fact]
        public void AdminCommandsArePostedAndAnswered()
        {
            using (var env = new TestEnv())
            {
                env.StartServer();
                // Each command letter maps to the stub method named in the reply text: G logon, P
                // settlement, K status, J querycard and 1 configuremerchant.
                Assert.Equal("G 100LOGON OK            ", env.Send("G 01"));
                Assert.Equal("P 100SETTLEMENT OK       ", env.Send("PS01"));
                Assert.Equal("K 100STATUS OK           ", env.Send("K001"));
                Assert.Equal("J 100QUERYCARD OK        ", env.Send("J0  02"));
                Assert.Equal("1 100CONFIGUREMERCHANT OK", env.Send("1 01AIIC"));
            }
        }

        [Fact]
        public void ReprintAnswersWithTheReceiptText()
        {
            using (var env = new TestEnv())
            {
                env.StartServer();
                env.Send(TestEnv.Purchase("TILL4", 1000));
                var reply = env.Send("C100  00TILL4");
                // The receipt follows the 25-character header of letter, success, code and text.
                Assert.StartsWith("C 100REPRINT OK          CLOUD PAYMENT STUB\r\n", reply);
                Assert.Contains("AMOUNT $10.00\r\nREF TILL4\r\nAPPROVED", reply);
                Assert.StartsWith("C 099NO RECEIPT", env.Send("C100  00OTHER"));
            }
        }

        [Fact]
        public void AFailingCallIsAnsweredWithBridgeError()
        {
            using (var env = new TestEnv(stub: false))
            {
                env.StartServer();
                // The stub's port is not listening, so every call fails; the reply is BRIDGE ERROR
                // and nothing reaches the transaction log.
                Assert.Equal("G 099BRIDGE ERROR        ", env.Send("G 00"));
                Assert.Equal("M 099BRIDGE ERROR        ", env.Send(TestEnv.Purchase("TILL5", 100)));
                Assert.Equal("", env.Read("transaction.log"));
            }
        }

        [Fact]
        public void TokenIsReusedUntilNearExpiryAndDroppedOn401()
        {
            using (var env = new TestEnv())
            {
                File.WriteAllText(env.ConfigPath, "{\"DebugMode\":true}");
                var config = BridgeConfig.Load(env.ConfigPath);
                var client = new LinklyRestClient(config, new DebugLogger(config));
                var status = new Dictionary<string, object> { { "Merchant", "00" } };
                Assert.Equal(200, client.PostAsync("status", status).Result.StatusCode);
                // The GET reuses the token fetched for the POST, so only one fetch shows.
                Assert.Equal(404, client.GetTransactionAsync("none").Result.StatusCode);
                Assert.Equal(1, TokenFetches(env));
                // A new stub knows no token it did not issue; the one it issues lives under three minutes.
                env.StartStub().TokenExpirySeconds = 170;
                // The old token is refused and the call returns 401 without fetching a new one
                // within the same call.
                Assert.Equal(401, client.PostAsync("status", status).Result.StatusCode);
                Assert.Equal(1, TokenFetches(env));
                Assert.Equal(200, client.PostAsync("status", status).Result.StatusCode);
                Assert.Equal(2, TokenFetches(env));
                // The token issued with 170 seconds is not reused, so this call fetches again.
                Assert.Equal(200, client.PostAsync("status", status).Result.StatusCode);
                Assert.Equal(3, TokenFetches(env));
                Assert.DoesNotContain("test-secret-0123456789abcdef", env.Read("debug.log"));
            }
        }

        [Fact]
        public void BindingErrorIsRetriedOnceWithPascalRequest()
        {
            using (var env = new TestEnv())
            {
                File.WriteAllText(env.ConfigPath, "{\"DebugMode\":true}");
                env.Stub.BindsPascalOnly = true;
                var config = BridgeConfig.Load(env.ConfigPath);
                var client = new LinklyRestClient(config, new DebugLogger(config));
                // The stub rejects the first lower-camel wrapper, and the client retries once with
                // "Request" and Pascal keys, which the debug log shows.
                var result = client.PostAsync("status", new Dictionary<string, object> { { "Merchant", "07" } }).Result;
                Assert.Equal(200, result.StatusCode);
                Assert.Equal("07", result.Response.GetString("merchant", ""));
                Assert.Contains("{\"Request\":{\"Merchant\":\"07\"}}", env.Read("debug.log"));
            }
        }

        private static int TokenFetches(TestEnv env)
        {
            // Each token request writes one "TOKEN OUT" line to the debug log.
            return Regex.Matches(env.Read("debug.log"), @"\] TOKEN OUT").Count;
        }
    }
}
