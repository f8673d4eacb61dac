/*
 * Copies nested request maps into new maps for sending. Keys are either lower-camel-cased or kept
 * as they are. Nested maps, and maps inside arrays, are converted the same way. Entries that carry
 * no value are dropped, so unset fixed-width fields are not sent.
 */
using System;
using System.Collections.Generic;

namespace LinklyTcpRestBridge
{
    internal static class RestJson
    {
        public static Dictionary<string, object> ToRequestObject(Dictionary<string, object> source)
        { return ConvertDictionary(source, false); }

        public static Dictionary<string, object> ToPascalRequestObject(Dictionary<string, object> source)
        { return ConvertDictionary(source, true); }

        /// <summary>
        /// Keys become lower camel case, except inside PurchaseAnalysisData, whose tags keep their
        /// case. In preserve mode every key, nested ones included, keeps its case.
        /// </summary>
        private static Dictionary<string, object> ConvertDictionary(Dictionary<string, object> source, bool preserveKeys)
        {
            // Uses the default case-sensitive comparer, so converted keys stay exactly as written.
            Dictionary<string, object> result = new Dictionary<string, object>();
            if (source == null) return result;
            foreach (KeyValuePair<string, object> item in source)
            {
                string key = preserveKeys ? item.Key : LowerCamel(item.Key);
                Dictionary<string, object> child = item.Value as Dictionary<string, object>;
                object value = item.Value;
                if (child != null)
                {
                    // Maps keep their keys in preserve mode and under PurchaseAnalysisData.
                    value = ConvertDictionary(child, preserveKeys || string.Equals(item.Key, "PurchaseAnalysisData", StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // Maps inside arrays inherit the parent's mode, not the PurchaseAnalysisData
                    // exemption, and array items are never filtered.
                    object[] array = item.Value as object[];
                    if (array != null) value = ConvertArray(array, preserveKeys);
                }
                // ShouldInclude receives the converted key but compares it ignoring case, so the
                // authCode rule works in both modes.
                if (ShouldInclude(key, value)) result[key] = value;
            }
            return result;
        }

        private static object[] ConvertArray(object[] source, bool preserveKeys)
        {
            object[] result = new object[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                Dictionary<string, object> child = source[i] as Dictionary<string, object>;
                result[i] = child == null ? source[i] : ConvertDictionary(child, preserveKeys);
            }
            return result;
        }

        /// <summary>
        /// Drops nulls, blank strings and empty maps, plus an authCode made only of spaces and
        /// zeros, such as "000000". The values false and 0 are kept. Blank strings matter because
        /// Fixed.Get pads absent fields with spaces.
        /// </summary>
        private static bool ShouldInclude(string key, object value)
        {
            if (value == null) return false;
            string s = value as string;
            if (s != null)
            {
                if (s.Trim().Length == 0) return false;
                if (string.Equals(key, "authCode", StringComparison.OrdinalIgnoreCase) && s.Trim(new[] { ' ', '0' }).Length == 0) return false;
            }
            Dictionary<string, object> child = value as Dictionary<string, object>;
            if (child != null && child.Count == 0) return false;
            return true;
        }

        /// <summary>
        /// Lowers only the first character, so TxnRef becomes txnRef. RRN is special-cased to rrn
        /// rather than rRN.
        /// </summary>
        private static string LowerCamel(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            if (string.Equals(value, "RRN", StringComparison.OrdinalIgnoreCase)) return "rrn";
            return value.Length == 1 ? value.ToLowerInvariant() : char.ToLowerInvariant(value[0]) + value.Substring(1);
        }
    }
}
