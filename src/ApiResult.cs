/*
 * Wraps the outcome of one HTTP call. FromHttp keeps the status, success flag, raw body and
 * reason, then parses a JSON body into dictionaries that ignore key case. It exposes the nested
 * Response object, or the whole root when there is none. Failed builds a failure with status 0 and
 * the given text. After either factory, Response is never null.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace LinklyTcpRestBridge
{
    internal sealed class ApiResult
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public int StatusCode;
        public bool HttpSuccess;
        public string Body;
        public string ErrorText;
        /// <summary>
        /// Starts empty so Root and Response stay usable when the body is empty or is not valid
        /// JSON.
        /// </summary>
        public Dictionary<string, object> Root = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, object> Response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static ApiResult FromHttp(int statusCode, bool httpSuccess, string body, string reason)
        {
            ApiResult result = new ApiResult { StatusCode = statusCode, HttpSuccess = httpSuccess, Body = body, ErrorText = reason ?? "" };
            if (!string.IsNullOrWhiteSpace(body))
            {
                // If parsing fails, Root and Response keep their empty defaults, and an existing
                // reason takes priority over INVALID JSON.
                try
                {
                    result.Root = Normalize(Json.Deserialize<Dictionary<string, object>>(body));
                    result.Response = DictionaryExtensions.GetDictionary(result.Root, "Response") ?? result.Root;
                }
                catch { result.ErrorText = string.IsNullOrWhiteSpace(result.ErrorText) ? "INVALID JSON" : result.ErrorText; }
            }
            // A failed call always carries text: for example, a 503 with no reason becomes "HTTP
            // 503".
            if (!httpSuccess && string.IsNullOrWhiteSpace(result.ErrorText))
            {
                result.ErrorText = "HTTP " + statusCode;
            }
            return result;
        }

        public static ApiResult Failed(string text)
        {
            return new ApiResult { StatusCode = 0, HttpSuccess = false, ErrorText = text, Response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) };
        }

        /// <summary>
        /// Copies recursively so nested maps also ignore key case. Dictionaries inside arrays are
        /// left as they are, and a null source gives an empty map.
        /// </summary>
        private static Dictionary<string, object> Normalize(Dictionary<string, object> source)
        {
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (source == null) return result;
            foreach (KeyValuePair<string, object> item in source)
            {
                Dictionary<string, object> child = item.Value as Dictionary<string, object>;
                result[item.Key] = child == null ? item.Value : Normalize(child);
            }
            return result;
        }

    }
}
