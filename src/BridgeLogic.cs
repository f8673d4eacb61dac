/*
 * Loads and saves the bridge's settings, its secret and a small index of transactions, and reads
 * typed values out of deserialized JSON dictionaries. BridgeConfig.Load starts from the JSON
 * settings file, fills built-in defaults for blank values, then lets environment variables
 * override them, and picks sandbox or production service URLs unless both URLs are already set.
 * The secret is read from a separate secret file, either plain text or JSON with a "secret" key,
 * and Save never writes it into the settings file. TransactionStore loads its JSON file once when
 * it is built and rewrites the whole file on every Put, together with the most recent reference.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LinklyTcpRestBridge
{
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// Any non-null value is turned into text with Convert.ToString, so a number 5 comes back
        /// as "5"; a null dictionary, a missing key or a null value all give the fallback.
        /// </summary>
        public static string GetString(this Dictionary<string, object> data, string key, string fallback)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null) return fallback;
            return Convert.ToString(data[key]);
        }

        /// <summary>
        /// Missing, null or unconvertible values give 0, so a stored 0 can't be told apart from a
        /// bad one; for example the string "12.5" makes Convert.ToInt64 throw and gives 0.
        /// </summary>
        public static long GetLong(this Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null) return 0;
            try { return Convert.ToInt64(data[key]); } catch { return 0; }
        }

        /// <summary>
        /// Conversion failures fall back, so "true" gives true but "yes" throws inside
        /// Convert.ToBoolean and returns the fallback.
        /// </summary>
        public static bool GetBool(this Dictionary<string, object> data, string key, bool fallback)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null) return fallback;
            try { return Convert.ToBoolean(data[key]); } catch { return fallback; }
        }

        public static DateTime GetDate(this Dictionary<string, object> data, string key, DateTime fallback)
        {
            // A missing key becomes "", which TryParse rejects, so absent and unparseable dates
            // both return the fallback.
            string value = data.GetString(key, "");
            DateTime parsed;
            return DateTime.TryParse(value, out parsed) ? parsed : fallback;
        }

        public static Dictionary<string, object> GetDictionary(this Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key)) return null;
            // The as-cast gives null when the value is present but is not a JSON object.
            return data[key] as Dictionary<string, object>;
        }

        /// <summary>
        /// Accepts three receipt shapes: an array of lines, an object whose Lines member is an
        /// array, or any other value turned into text; lines are joined with CRLF.
        /// </summary>
        public static string GetReceiptText(this Dictionary<string, object> data)
        {
            if (data == null) return "";
            if (data.ContainsKey("Receipt") && data["Receipt"] is object[])
            {
                return string.Join("\r\n", Array.ConvertAll((object[])data["Receipt"], Convert.ToString));
            }
            if (data.ContainsKey("Receipt") && data["Receipt"] is Dictionary<string, object>)
            {
                var receipt = (Dictionary<string, object>)data["Receipt"];
                if (receipt.ContainsKey("Lines") && receipt["Lines"] is object[])
                {
                    return string.Join("\r\n", Array.ConvertAll((object[])receipt["Lines"], Convert.ToString));
                }
            }
            return data.GetString("Receipt", "");
        }
    }

    internal sealed class TransactionStore
    {
        /// <summary>
        /// Keys compare case-insensitively, so "ABC1" and "abc1" refer to the same record.
        /// </summary>
        private readonly ConcurrentDictionary<string, TransactionRecord> _byRef =
            new ConcurrentDictionary<string, TransactionRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly string _path;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Held separately from the dictionary so Last can return the most recent Put, and written
        /// to the file so it survives a restart.
        /// </summary>
        private string _lastRef;

        public TransactionStore(string path)
        {
            _path = path;
            Load();
        }

        /// <summary>
        /// A repeated reference replaces the earlier record and becomes the last one; the record
        /// keeps only the reference, the session and the UTC time of the call.
        /// </summary>
        public void Put(string txnRef, string sessionId, ApiResult result)
        {
            var record = new TransactionRecord
            {
                TxnRef = txnRef,
                SessionId = sessionId,
                SavedUtc = DateTime.UtcNow
            };
            _byRef[txnRef] = record;
            _lastRef = txnRef;
            // The file is rewritten in full after every Put, so its size grows with the number of
            // stored references.
            Save();
        }

        public TransactionRecord Get(string txnRef)
        {
            TransactionRecord value;
            // ConcurrentDictionary throws ArgumentNullException for a null key, so txnRef must not
            // be null.
            return _byRef.TryGetValue(txnRef, out value) ? value : null;
        }

        public TransactionRecord Last()
        {
            // Returns null when no reference is known or when the saved last reference has no
            // matching record.
            return string.IsNullOrWhiteSpace(_lastRef) ? null : Get(_lastRef);
        }

        private void Load()
        {
            if (!File.Exists(_path)) return;
            var file = _json.Deserialize<StoreFile>(File.ReadAllText(_path));
            if (file == null || file.Records == null) return;
            _lastRef = file.LastRef;
            foreach (var item in file.Records)
            {
                // Records with a blank reference are dropped, and when a reference appears twice
                // the later entry wins.
                if (!string.IsNullOrWhiteSpace(item.TxnRef)) _byRef[item.TxnRef] = item;
            }
        }

        private void Save()
        {
            // A relative store path resolves against the current directory here, not the
            // application base directory used by ResolveAppPath.
            string parent = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            var file = new StoreFile
            {
                LastRef = _lastRef,
                Records = new List<TransactionRecord>(_byRef.Values)
            };
            File.WriteAllText(_path, _json.Serialize(file));
        }
    }

    internal sealed class StoreFile
    {
        public string LastRef { get; set; }
        public List<TransactionRecord> Records { get; set; }
    }

    internal sealed class TransactionRecord
    {
        public string TxnRef { get; set; }
        public string SessionId { get; set; }
        public DateTime SavedUtc { get; set; }
    }

    internal sealed class BridgeConfig
    {
        public string ListenAddress { get; set; }
        public int ListenPort { get; set; }
        public int SocketTimeoutSeconds { get; set; }
        public string Environment { get; set; }
        public string AuthBaseUrl { get; set; }
        public string RestBaseUrl { get; set; }
        public string Secret { get; set; }
        public string SecretFilePath { get; set; }
        public string PosName { get; set; }
        public string PosVersion { get; set; }
        public string PosId { get; set; }
        public string PosVendorId { get; set; }
        public string TransactionStorePath { get; set; }
        public bool StartMinimized { get; set; }
        public bool DebugMode { get; set; }
        public string DebugLogPath { get; set; }
        public bool TransactionLogEnabled { get; set; }
        public string TransactionLogPath { get; set; }

        public static BridgeConfig Load(string path)
        {
            return Load(path, true);
        }

        public static BridgeConfig Load(string path, bool requireSecret)
        {
            var serializer = new JavaScriptSerializer();
            BridgeConfig config;
            if (File.Exists(path))
            {
                config = serializer.Deserialize<BridgeConfig>(File.ReadAllText(path));
            }
            else
            {
                config = new BridgeConfig();
            }

            config.ListenAddress = Env("LINKLY_BRIDGE_LISTEN_ADDRESS", config.ListenAddress ?? "127.0.0.1");
            // A port of 0 counts as unset and becomes 2011; an environment value that does not
            // parse as an int is ignored.
            config.ListenPort = IntEnv("LINKLY_BRIDGE_LISTEN_PORT", config.ListenPort == 0 ? 2011 : config.ListenPort);
            config.SocketTimeoutSeconds = IntEnv("LINKLY_BRIDGE_SOCKET_TIMEOUT_SECONDS", config.SocketTimeoutSeconds == 0 ? 600 : config.SocketTimeoutSeconds);
            config.Environment = Env("LINKLY_BRIDGE_ENVIRONMENT", config.Environment ?? "sandbox");
            // By default the secret file sits beside the settings file, e.g. a settings path of
            // C:\bridge\appsettings.json gives C:\bridge\secret.
            config.SecretFilePath = Env("LINKLY_BRIDGE_SECRET_FILE", config.SecretFilePath ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "secret"));
            // LINKLY_BRIDGE_SECRET overrides the file, so SaveSecret writes a value that the
            // environment may still shadow on the next load. Without a valid secret file the
            // settings file's Secret is kept.
            config.Secret = Env("LINKLY_BRIDGE_SECRET", LoadSecret(config.SecretFilePath) ?? config.Secret);
            config.PosName = Env("LINKLY_BRIDGE_POS_NAME", config.PosName ?? "Test POS");
            config.PosVersion = Env("LINKLY_BRIDGE_POS_VERSION", config.PosVersion ?? "1.0.0");
            // A missing or invalid id becomes a new random GUID on each load, so it stays stable
            // only once it has been saved; valid ids are rewritten in lowercase hyphenated form.
            config.PosId = Env("LINKLY_BRIDGE_POS_ID", EnsureUuid(config.PosId));
            config.PosVendorId = Env("LINKLY_BRIDGE_POS_VENDOR_ID", EnsureUuid(config.PosVendorId));
            // This must be captured before TransactionLogPath is filled in below. Afterwards the
            // path is never empty, so the check would always be false.
            bool usingLegacyStorePath = string.IsNullOrWhiteSpace(config.TransactionLogPath);
            config.TransactionStorePath = Env("LINKLY_BRIDGE_STORE", config.TransactionStorePath ?? "data\\transactions.json");
            config.DebugLogPath = Env("LINKLY_BRIDGE_DEBUG_LOG", config.DebugLogPath ?? "debug.log");
            config.TransactionLogPath = Env("LINKLY_BRIDGE_TRANSACTION_LOG", config.TransactionLogPath ?? "transaction.log");
            // Settings without a TransactionLogPath turn transaction logging on, whatever
            // TransactionLogEnabled held in the file.
            if (usingLegacyStorePath) config.TransactionLogEnabled = true;
            // Runs before the URL environment variables so that they can still replace the
            // defaults it chooses.
            config.ApplyEnvironmentUrls();
            config.AuthBaseUrl = Env("LINKLY_BRIDGE_AUTH_BASE_URL", config.AuthBaseUrl);
            config.RestBaseUrl = Env("LINKLY_BRIDGE_REST_BASE_URL", config.RestBaseUrl);

            // Callers that pass false get a config whose Secret may be null or blank.
            if (requireSecret && string.IsNullOrWhiteSpace(config.Secret))
            {
                throw new InvalidOperationException("Missing Linkly Cloud secret. Set appsettings.json Secret or LINKLY_BRIDGE_SECRET.");
            }
            return config;
        }

        public void ApplyEnvironmentUrls()
        {
            // Both URLs are kept only when both are set; if just one is set, both are replaced.
            // Any Environment other than "production", compared case-insensitively, selects
            // sandbox.
            if (!string.IsNullOrWhiteSpace(AuthBaseUrl) && !string.IsNullOrWhiteSpace(RestBaseUrl)) return;

            if (string.Equals(Environment, "production", StringComparison.OrdinalIgnoreCase))
            {
                AuthBaseUrl = "https://auth.cloud.pceftpos.com/";
                RestBaseUrl = "https://rest.pos.cloud.pceftpos.com/";
            }
            else
            {
                AuthBaseUrl = "https://auth.sandbox.cloud.pceftpos.com/";
                RestBaseUrl = "https://rest.pos.sandbox.cloud.pceftpos.com/";
            }
        }

        public void Save(string path)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Gives the secret file a default location in the settings directory so the saved
            // settings always name one.
            if (string.IsNullOrWhiteSpace(SecretFilePath)) SecretFilePath = Path.Combine(directory, "secret");
            // Secret is left out on purpose of this map; it is stored only through SaveSecret.
            var data = new Dictionary<string, object>
            {
                { "ListenAddress", ListenAddress },
                { "ListenPort", ListenPort },
                { "SocketTimeoutSeconds", SocketTimeoutSeconds },
                { "Environment", Environment },
                { "AuthBaseUrl", AuthBaseUrl },
                { "RestBaseUrl", RestBaseUrl },
                { "SecretFilePath", SecretFilePath },
                { "PosName", PosName },
                { "PosVersion", PosVersion },
                { "PosId", PosId },
                { "PosVendorId", PosVendorId },
                { "TransactionStorePath", TransactionStorePath },
                { "StartMinimized", StartMinimized },
                { "DebugMode", DebugMode },
                { "DebugLogPath", DebugLogPath },
                { "TransactionLogEnabled", TransactionLogEnabled },
                { "TransactionLogPath", TransactionLogPath }
            };
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(data));
        }

        public void SaveSecret(string secret)
        {
            string path = SecretFilePath;
            if (string.IsNullOrWhiteSpace(path))
            {
                // With no path set, the secret goes to the application base directory, which can
                // differ from the settings directory that Load uses by default.
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "secret");
                SecretFilePath = path;
            }

            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Written as JSON with a "secret" key, which LoadSecret reads back through its JSON
            // branch. The value is not checked here, so a secret that fails IsLikelySecret is
            // ignored on the next load.
            var data = new Dictionary<string, object> { { "secret", secret } };
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(data));
            Secret = secret;
        }

        public string ResolveTransactionLogPath()
        {
            return ResolveAppPath(TransactionLogPath ?? "transaction.log");
        }

        public string ResolveDebugLogPath()
        {
            return ResolveAppPath(DebugLogPath ?? "debug.log");
        }

        private static string ResolveAppPath(string path)
        {
            // Relative paths resolve against the application base directory, so the log files
            // don't move with the current directory.
            return Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        private static string LoadSecret(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            string value = File.ReadAllText(path).Trim();
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Text starting with "{" is treated as JSON; any other text is used as the secret
            // itself.
            if (value.StartsWith("{"))
            {
                try
                {
                    var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(value);
                    if (data != null && data.ContainsKey("secret")) value = Convert.ToString(data["secret"]);
                }
                catch
                {
                    // Malformed JSON means no secret from the file, so Load falls back to the
                    // settings file value.
                    return null;
                }
            }
            value = (value ?? "").Trim();
            return IsLikelySecret(value) ? value : null;
        }

        private static bool IsLikelySecret(string value)
        {
            // A secret must be at least 20 characters long and contain no space, tab, CR or LF;
            // for example "abc def" is rejected on both counts.
            if (string.IsNullOrWhiteSpace(value) || value.Length < 20) return false;
            if (value.IndexOfAny(new[] { '\r', '\n', '\t', ' ' }) >= 0) return false;
            return true;
        }

        private static string EnsureUuid(string value)
        {
            Guid parsed;
            return Guid.TryParse(value, out parsed) ? parsed.ToString("D") : Guid.NewGuid().ToString("D");
        }

        private static string Env(string key, string fallback)
        {
            string value = System.Environment.GetEnvironmentVariable(key);
            // Whitespace-only variables count as unset and leave the fallback in place.
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        private static int IntEnv(string key, int fallback)
        {
            int value;
            return int.TryParse(System.Environment.GetEnvironmentVariable(key), out value) ? value : fallback;
        }
    }
}
