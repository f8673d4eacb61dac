/*
 * Appends one JSON line per payment call for reconciliation when transaction logging is enabled.
 * Write builds a flat record from the request dictionary and the API result, serializes it with
 * JavaScriptSerializer, and appends it under a per-instance lock. The helpers try the camelCase
 * response key, then its PascalCase form, then the request key. Any failure while building or
 * writing the record is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace LinklyTcpRestBridge
{
    internal sealed class TransactionLogger
    {
        private readonly bool _enabled;
        private readonly string _path;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly object _lock = new object();

        public TransactionLogger(BridgeConfig config)
        {
            _enabled = config.TransactionLogEnabled;
            _path = ResolvePath(config.TransactionLogPath);
        }

        public void Write(string source, Dictionary<string, object> request, ApiResult result)
        {
            if (!_enabled) return;
            try
            {
                // A null result gives status 0, httpSuccess false, and response-only fields that
                // are empty or zero.
                Dictionary<string, object> response = result == null ? null : result.Response;
                // amtTip and stan come only from the camelCase response key. For success, the
                // "Success" value is passed as the default when reading "success".
                Dictionary<string, object> entry = new Dictionary<string, object>
                {
                    {"timeUtc", DateTime.UtcNow.ToString("o")},
                    {"source", source},
                    {"httpStatus", result == null ? 0 : result.StatusCode},
                    {"httpSuccess", result != null && result.HttpSuccess},
                    {"txnType", GetString(request, "TxnType", response, "txnType")},
                    {"merchant", GetString(request, "Merchant", response, "merchant")},
                    {"amtPurchase", GetLong(request, "AmtPurchase", response, "amtPurchase")},
                    {"amtCash", GetLong(request, "AmtCash", response, "amtCash")},
                    {"amtTip", response == null ? 0L : response.GetLong("amtTip")},
                    {"txnRef", GetString(request, "TxnRef", response, "txnRef")},
                    {"success", response != null && response.GetBool("success", response.GetBool("Success", false))},
                    {"responseCode", GetString(null, null, response, "responseCode")},
                    {"responseText", GetString(null, null, response, "responseText").Trim()},
                    {"rrn", GetString(null, null, response, "rrn").Trim()},
                    {"authCode", GetString(null, null, response, "authCode").Trim()},
                    {"stan", response == null ? 0L : response.GetLong("stan")},
                    {"catid", GetString(null, null, response, "catid").Trim()},
                    {"caid", GetString(null, null, response, "caid").Trim()}
                };
                string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Writing one JSON object per line keeps the file appendable and parseable line by
                // line.
                lock (_lock) File.AppendAllText(_path, _json.Serialize(entry) + Environment.NewLine);
            }
            catch
            {
                // Keep reconciliation logging disposable; failed log writes must not affect payments.
            }
        }

        /// <summary>
        /// Returns the response value if it is non-blank, otherwise the request value, or "" when
        /// neither source is given. For example, "txnRef" is read with the "TxnRef" value as its
        /// default. Callers passing a null request always get a non-null string, which they then
        /// Trim.
        /// </summary>
        private static string GetString(Dictionary<string, object> request, string requestKey, Dictionary<string, object> response, string responseKey)
        {
            if (response != null && !string.IsNullOrEmpty(responseKey))
            {
                string value = response.GetString(responseKey, response.GetString(UpperFirst(responseKey), ""));
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return request == null || string.IsNullOrEmpty(requestKey) ? "" : request.GetString(requestKey, "");
        }

        /// <summary>
        /// Zero counts as missing. A response amtCash of 0 with a request AmtCash of 500 logs 500.
        /// A response zero under camelCase defers to the PascalCase key before the request is used.
        /// </summary>
        private static long GetLong(Dictionary<string, object> request, string requestKey, Dictionary<string, object> response, string responseKey)
        {
            if (response != null && !string.IsNullOrEmpty(responseKey))
            {
                long value = response.GetLong(responseKey);
                if (value != 0) return value;
                value = response.GetLong(UpperFirst(responseKey));
                if (value != 0) return value;
            }
            return request == null || string.IsNullOrEmpty(requestKey) ? 0 : request.GetLong(requestKey);
        }

        /// <summary>
        /// Uppercases only the first character, so "txnType" becomes "TxnType". Null or empty input
        /// is returned unchanged.
        /// </summary>
        private static string UpperFirst(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            if (value.Length == 1) return value.ToUpperInvariant();
            return char.ToUpperInvariant(value[0]) + value.Substring(1);
        }

        private static string ResolvePath(string path)
        {
            // Relative paths resolve under the application base directory, not the working
            // directory.
            if (string.IsNullOrWhiteSpace(path)) path = "transaction.log";
            return Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }
    }
}
