/*
 * Unit tests that pin the bridge's conversion rules by exact strings and offsets. They cover
 * fixed-width till fields, length-prefixed TCP frames, JSON key casing for REST requests,
 * unwrapping of REST answers, configuration precedence, the transaction store and the mapping of
 * till frames to and from REST dictionaries. The frame tests talk over a real loopback socket. The
 * configuration and store tests borrow TestEnv's private folder and environment variables without
 * a cloud stub, and the assembly runs its tests one at a time so those variables do not clash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace LinklyTcpRestBridge.Tests
{
    public class FixedTests
    {
        [Fact]
        public void FieldsArePaddedCutOrFallBack()
        {
            // Get takes the text from offset 2 and pads it to width 4, so "xxab" gives "ab" and
            // two spaces; when nothing lies at offset 2, as in "xx", the fallback "?" is returned.
            Assert.Equal("ab  ", Fixed.Get("xxab", 2, 4, "?"));
            Assert.Equal("?", Fixed.Get("xx", 2, 4, "?"));
            // Field cuts "abcdef" to its first 3 characters and turns null into 3 spaces.
            Assert.Equal("abc", Fixed.Field("abcdef", 3));
            Assert.Equal("   ", Fixed.Field(null, 3));
            // Number keeps only the last 3 digits of 1234567, so an overflowing value loses its
            // leading digits. A negative amount becomes nine zeros, and text that is not a number,
            // such as " x1 ", reads as 0.
            Assert.Equal("567", Fixed.Number(1234567, 3));
            Assert.Equal("000000000", Fixed.Amount(-5));
            Assert.Equal(0, Fixed.ToLong(" x1 "));
        }

        [Fact]
        public void AnalysisTagsReadStopAtTruncationAndRoundTrip()
        {
            // The offset 2 skips "XX". Then "019" gives the length of the tag data (3+3+4 + 3+3+3
            // = 19), and each entry is a three-letter tag, a three-digit length and the value. The
            // lowercase "sku" entry is still found under "SKU".
            var pad = Fixed.GetPad("XX" + "019" + "AMT0041234sku003B1X", 2);
            Assert.Equal("1234", pad["AMT"]);
            Assert.Equal("B1X", pad["SKU"]);
            // ToPad writes the same entry layout but without the leading total length.
            Assert.Equal("AMT0041234SKU003B1X", Fixed.ToPad(new Dictionary<string, object> { { "AMT", "1234" }, { "SKU", "B1X" } }));
            // The second entry claims 9 characters but only 3 remain, so reading stops.
            var cut = Fixed.GetPad("019AMT0041234SKU009B1X", 0);
            // Entries read before the cut are kept, so AMT remains as the only one.
            Assert.Single(cut);
        }

        [Fact]
        public void TxnFlagsFillMissingWithZero()
        {
            // The flags are eight characters, one per flag, with '0' for any flag not given and
            // for a null dictionary. ReceiptPrinted is the second character of "01000100" and
            // PayPass the sixth.
            Assert.Equal("00000000", Fixed.TxnFlags(null));
            Assert.Equal("01000100", Fixed.TxnFlags(new Dictionary<string, object> { { "ReceiptPrinted", "1" }, { "PayPass", "1" } }));
        }
    }

    public class TcpFrameTests
    {
        [Fact]
        public void BuildCountsTheHeader()
        {
            // The four-digit length counts the whole frame, header included: 10 content characters
            // plus the 5 of "#0015" make 15.
            Assert.Equal("#0015K000000000", Encoding.ASCII.GetString(TcpFrame.Build("K000000000")));
        }

        [Fact]
        public void ReadSkipsToHashAndRejectsBadLengths()
        {
            // Bytes before '#' are skipped, and the length 6 is the 5 header characters plus the
            // one content character "Y".
            Assert.Equal("Y", Exchange("junk#0006Y"));
            // "#0004" claims less than the header itself and "#00x6Y" has a non-digit length, so
            // both are rejected as invalid data. "#0010Y" promises 5 content bytes but the stream
            // ends after 1. GetBaseException unwraps the exception that Result wraps around the
            // failure.
            Assert.IsType<InvalidDataException>(Assert.ThrowsAny<Exception>(() => Exchange("#0004")).GetBaseException());
            Assert.IsType<InvalidDataException>(Assert.ThrowsAny<Exception>(() => Exchange("#00x6Y")).GetBaseException());
            Assert.IsType<EndOfStreamException>(Assert.ThrowsAny<Exception>(() => Exchange("#0010Y")).GetBaseException());
        }

        private static string Exchange(string raw)
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped once its
            // single client is accepted.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            using (var server = listener.AcceptTcpClient())
            {
                listener.Stop();
                var bytes = Encoding.ASCII.GetBytes(raw);
                client.GetStream().Write(bytes, 0, bytes.Length);
                // Shutting down the send side ends the stream after the raw bytes, so a frame that
                // claims more content meets end of stream instead of waiting forever.
                client.Client.Shutdown(SocketShutdown.Send);
                return TcpFrame.ReadContentAsync(server.GetStream(), CancellationToken.None).Result;
            }
        }
    }

    public class RestJsonTests
    {
        [Fact]
        public void KeysGoLowerCamelExceptAnalysisTagsAndBlanksAreDropped()
        {
            var source = new Dictionary<string, object>
            {
                { "TxnRef", "R1" }, { "RRN", "123" }, { "Pan", "  " }, { "AuthCode", "000 0" }, { "Empty", new Dictionary<string, object>() },
                { "PurchaseAnalysisData", new Dictionary<string, object> { { "SKU", "B1" }, { "Blank", "" } } },
                { "Basket", new Dictionary<string, object> { { "Items", new object[] { new Dictionary<string, object> { { "Sku", "A" } } } } } },
            };
            // The expected keys show that "TxnRef" becomes "txnRef" and the all-capital "RRN"
            // becomes "rrn". "Pan" (only spaces), "AuthCode" ("000 0") and the empty dictionary
            // are all left out.
            var result = RestJson.ToRequestObject(source);
            Assert.Equal(new[] { "txnRef", "rrn", "purchaseAnalysisData", "basket" }, result.Keys);
            // Tags inside PurchaseAnalysisData keep their case and lose blank values, while keys
            // in nested basket items, even inside arrays, still go lower-camel.
            Assert.Equal(new[] { "SKU" }, ((Dictionary<string, object>)result["purchaseAnalysisData"]).Keys);
            var item = (Dictionary<string, object>)((object[])((Dictionary<string, object>)result["basket"])["items"])[0];
            Assert.Equal("A", item["sku"]);
            // The Pascal form keeps the source keys as written but drops the same entries.
            Assert.Equal(new[] { "TxnRef", "RRN", "PurchaseAnalysisData", "Basket" }, RestJson.ToPascalRequestObject(source).Keys);
        }
    }

    public class ApiResultTests
    {
        [Fact]
        public void ResponseIsUnwrappedAndKeysIgnoreCase()
        {
            // A "response" wrapper is unwrapped, and lookups ignore case at every level, as
            // TXNFLAGS and paypass show.
            var result = ApiResult.FromHttp(200, true, "{\"response\":{\"Success\":true,\"txnFlags\":{\"PayPass\":\"1\"}}}", "OK");
            Assert.True(result.Response.GetBool("success", false));
            Assert.Equal("1", result.Response.GetDictionary("TXNFLAGS").GetString("paypass", ""));
            // A body without the wrapper is taken as the response itself.
            Assert.True(ApiResult.FromHttp(200, true, "{\"Success\":true}", "OK").Response.GetBool("success", false));
        }

        [Fact]
        public void BadJsonAndFailuresCarryErrorText()
        {
            // A body that is not JSON gives "INVALID JSON" and an empty response even with status
            // 200.
            var bad = ApiResult.FromHttp(200, true, "not json", null);
            Assert.Equal("INVALID JSON", bad.ErrorText);
            Assert.Empty(bad.Response);
            // A failing status uses the reason phrase when one is given, otherwise "HTTP " and the
            // code.
            Assert.Equal("Bad Gateway", ApiResult.FromHttp(502, false, "<html>", "Bad Gateway").ErrorText);
            Assert.Equal("HTTP 500", ApiResult.FromHttp(500, false, "", null).ErrorText);
        }
    }

    public class BridgeConfigTests
    {
        [Fact]
        public void EnvironmentBeatsFileBeatsDefault()
        {
            using (var env = new TestEnv(stub: false))
            {
                // Clearing both URL variables lets the file's settings and the environment's
                // defaults decide the URLs.
                env.Set("LINKLY_BRIDGE_AUTH_BASE_URL", null);
                env.Set("LINKLY_BRIDGE_REST_BASE_URL", null);
                // The file sets ListenPort 3000, but TestEnv's LINKLY_BRIDGE_LISTEN_PORT wins.
                // PosName comes from the file, and the address, timeout, log flag and a generated
                // PosId come from defaults.
                File.WriteAllText(env.ConfigPath, "{\"ListenPort\":3000,\"PosName\":\"Till 7\",\"Environment\":\"production\",\"AuthBaseUrl\":\"http://a/\"}");
                var config = BridgeConfig.Load(env.ConfigPath);
                Assert.Equal(env.Port, config.ListenPort);
                Assert.Equal("Till 7", config.PosName);
                Assert.Equal("127.0.0.1", config.ListenAddress);
                Assert.Equal(600, config.SocketTimeoutSeconds);
                // One URL alone is replaced together with the other by the environment's defaults.
                Assert.Equal("https://auth.cloud.pceftpos.com/", config.AuthBaseUrl);
                Assert.True(config.TransactionLogEnabled);
                Assert.True(Guid.TryParse(config.PosId, out _));
            }
        }

        [Fact]
        public void SecretComesFromPlainOrJsonFileEnvironmentOrSettingsAndIsRequired()
        {
            using (var env = new TestEnv(secret: false, stub: false))
            {
                // Without a secret file, variable or setting, Load throws.
                Assert.Throws<InvalidOperationException>(() => BridgeConfig.Load(env.ConfigPath));
                File.WriteAllText(env.Path("secret"), "too short");
                // A secret file holding "too short" is not accepted; with false as second argument
                // Load returns anyway, leaving Secret null.
                Assert.Null(BridgeConfig.Load(env.ConfigPath, false).Secret);
                // The secret file may hold JSON with a "secret" property, with surrounding spaces.
                File.WriteAllText(env.Path("secret"), " {\"secret\":\"json-secret-0123456789\"} ");
                Assert.Equal("json-secret-0123456789", BridgeConfig.Load(env.ConfigPath).Secret);
                // The environment variable beats the secret file that is still present.
                env.Set("LINKLY_BRIDGE_SECRET", "env-secret-0123456789");
                Assert.Equal("env-secret-0123456789", BridgeConfig.Load(env.ConfigPath).Secret);
                env.Set("LINKLY_BRIDGE_SECRET", null);
                File.Delete(env.Path("secret"));
                // With neither a file nor a variable, the settings file's Secret is used.
                File.WriteAllText(env.ConfigPath, "{\"Secret\":\"settings-secret-0123456789\"}");
                Assert.Equal("settings-secret-0123456789", BridgeConfig.Load(env.ConfigPath).Secret);
            }
        }

        [Fact]
        public void SaveKeepsTheSecretOutAndSaveSecretWritesItsFile()
        {
            using (var env = new TestEnv(secret: false, stub: false))
            {
                var config = BridgeConfig.Load(env.ConfigPath, false);
                // SaveSecret writes the secret as JSON into the "secret" file, and Save leaves it
                // out of the settings file.
                config.SaveSecret("paired-secret-0123456789");
                config.Save(env.ConfigPath);
                Assert.DoesNotContain("paired-secret", env.Read("config"));
                Assert.Contains("\"secret\":\"paired-secret-0123456789\"", env.Read("secret"));
                var again = BridgeConfig.Load(env.ConfigPath);
                Assert.Equal("paired-secret-0123456789", again.Secret);
                // PosId is written by Save, so a reload keeps the same identity.
                Assert.Equal(config.PosId, again.PosId);
            }
        }
    }

    public class TransactionStoreTests
    {
        [Fact]
        public void RecordsAndLastSurviveAReload()
        {
            using (var env = new TestEnv(stub: false))
            {
                // The data folder does not exist beforehand, so the store has to create it when
                // writing.
                var store = new TransactionStore(env.Path("data/store.json"));
                Assert.Null(store.Last());
                store.Put("REF1", "s1", null);
                store.Put("REF2", "s2", null);
                // Putting REF1 again replaces its session and makes it the latest entry.
                store.Put("REF1", "s3", null);
                var reloaded = new TransactionStore(env.Path("data/store.json"));
                // The reload reads the file back, and the reference lookup ignores case ("ref2").
                Assert.Equal("s2", reloaded.Get("ref2").SessionId);
                Assert.Equal("s3", reloaded.Last().SessionId);
                Assert.Null(reloaded.Get("REF9"));
            }
        }
    }

    public class TcpMapperTests
    {
        /// <summary>
        /// Characters 0 to 6 carry the command letter, merchant 01 and type R. A nine-digit cash
        /// amount of 250 starts at 7, a nine-digit purchase of 1234 at 16, six blanks at 25 and the
        /// 16-character reference at 31.
        /// </summary>
        private const string Purchase = "M?01R01" + "000000250" + "000001234" + "      " + "TILLREF42       ";

        [Fact]
        public void TransactionRequestReadsFixedOffsets()
        {
            // Analysis data starts at 153 with a three-digit length, here 010 for "SKU004B1X9".
            var request = TcpMapper.ToTransactionRequest(Purchase.PadRight(153) + "010SKU004B1X9");
            Assert.Equal("01", request["Merchant"]);
            Assert.Equal("R", request["TxnType"]);
            Assert.Equal(true, request["EnableTip"]);
            Assert.Equal(250L, request["AmtCash"]);
            Assert.Equal(1234L, request["AmtPurchase"]);
            Assert.Equal("TILLREF42       ", request["TxnRef"]);
            // The currency is not in the frame and comes out as AUD.
            Assert.Equal("AUD", request["CurrencyCode"]);
            Assert.Equal("B1X9", ((Dictionary<string, object>)request["PurchaseAnalysisData"])["SKU"]);
            // A frame that ends before 153 gives no analysis data key.
            Assert.False(TcpMapper.ToTransactionRequest(Purchase).ContainsKey("PurchaseAnalysisData"));
        }

        [Fact]
        public void TransactionResponseHasTheFixedLayout()
        {
            var result = ApiResult.FromHttp(200, true, "{\"response\":{\"success\":true,\"responseCode\":\"00\",\"responseText\":\"APPROVED\",\"merchant\":\"01\","
                + "\"txnType\":\"P\",\"amtPurchase\":1234,\"txnRef\":\"TILLREF42\",\"stan\":17,\"date\":\"2026-12-14T09:08:07\","
                + "\"purchaseAnalysisData\":{\"SKU\":\"B1\"}}}", "OK");
            var reply = TcpMapper.ToTransactionResponse("M", result);
            // After the command letter and one more character come a success digit (1), the
            // two-character code "00" and a 20-character text, then merchant "01" and type "P".
            Assert.Equal("M0100APPROVED            01P       ", reply.Substring(0, 35));
            // At offset 35 come three nine-digit amounts, the second holding the purchase 1234.
            Assert.Equal("000000000" + "000001234" + "000000000", reply.Substring(35, 27));
            // At offset 68 the reference is padded to 16 characters, followed by stan 17 as six
            // digits.
            Assert.Equal("TILLREF42       000017", reply.Substring(68, 22));
            // At offset 117 the date is written as day and month, then day, month and two-digit
            // year, then hours, minutes and seconds.
            Assert.Equal("1412" + "141226" + "090807", reply.Substring(117, 16));
            Assert.EndsWith("008SKU002B1", reply);
            // The fixed part is 254 characters; the analysis data "008SKU002B1" adds 11 to reach
            // 265.
            Assert.Equal(265, reply.Length);

            var failed = TcpMapper.ToTransactionResponse("M", ApiResult.FromHttp(503, false, "", "Unavailable"));
            // A failed call gives success 0, code 99 and the reason phrase as text, and the
            // merchant falls back to "00".
            Assert.Equal("M0099Unavailable         00", failed.Substring(0, 27));
            var last = TcpMapper.ToGetLastTransactionResponse(result, true);
            // The last-transaction reply is the M reply from its fourth character on, behind
            // "N011", so it is one character longer.
            Assert.Equal("N011" + reply.Substring(3), last);
        }
    }
}
