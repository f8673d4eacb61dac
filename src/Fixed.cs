/*
 * Fixed-width text helpers for the TCP message format. Get and GetPad read fields and the
 * length-prefixed tag block out of a message. Field, Number, Amount, ToPad and TxnFlags write
 * values back, padded or cut to exact widths.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LinklyTcpRestBridge
{
    internal static class Fixed
    {
        /// <summary>
        /// Returns the fallback unpadded when the string is empty or the index lies past its end.
        /// Otherwise a short tail is space-padded: Get("AB", 1, 3, "x") gives "B  ".
        /// </summary>
        public static string Get(string s, int index, int length, string fallback)
        {
            if (string.IsNullOrEmpty(s) || index >= s.Length) return fallback;
            int avail = Math.Min(length, s.Length - index);
            return s.Substring(index, avail).PadRight(length);
        }

        public static string Field(string value, int length)
        {
            value = value ?? "";
            return value.Length > length ? value.Substring(0, length) : value.PadRight(length);
        }

        /// <summary>
        /// Negative values become 0. Short values are zero-padded on the left and long ones keep
        /// their rightmost digits: Number(42, 6) is "000042" and Number(1234567, 3) is "567".
        /// </summary>
        public static string Number(long value, int length)
        {
            string s = Math.Max(0L, value).ToString();
            return s.Length > length ? s.Substring(s.Length - length) : s.PadLeft(length, '0');
        }

        public static string Amount(long value) { return Number(value, 9); }

        /// <summary>
        /// Null, blank or non-numeric text gives 0.
        /// </summary>
        public static long ToLong(string value)
        {
            long n;
            return long.TryParse((value ?? "").Trim(), out n) ? n : 0L;
        }

        public static string BoolFlag(bool value) { return value ? "1" : "0"; }

        /// <summary>
        /// Reads a three-digit total length at lengthIndex, then walks entries made of a
        /// three-character key, a three-digit value length and the value. For example,
        /// "AMT003100NME002AB" gives AMT=100 and NME=AB. Parsing stops when fewer than six
        /// characters remain or a value would run past the block, and a repeated key keeps its last
        /// value.
        /// </summary>
        public static Dictionary<string, object> GetPad(string c, int lengthIndex)
        {
            int totalLen = (int)ToLong(Get(c, lengthIndex, 3, "0"));
            string blob = Get(c, lengthIndex + 3, totalLen, "");
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int offset = 0;
            while (offset + 6 <= blob.Length)
            {
                string key = blob.Substring(offset, 3);
                int vlen = (int)ToLong(blob.Substring(offset + 3, 3));
                offset += 6;
                if (offset + vlen > blob.Length) break;
                result[key] = blob.Substring(offset, vlen);
                offset += vlen;
            }
            return result;
        }

        /// <summary>
        /// Writes the same entry layout GetPad reads, but adds no total-length prefix; callers add
        /// that themselves.
        /// </summary>
        public static string ToPad(Dictionary<string, object> pad)
        {
            if (pad == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, object> item in pad)
            {
                string key = Field(item.Key, 3);
                string val = Convert.ToString(item.Value ?? "");
                sb.Append(key).Append(Number(val.Length, 3)).Append(val);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins the eight flags in this fixed order, each defaulting to 0, then cuts or pads the
        /// result to eight characters.
        /// </summary>
        public static string TxnFlags(Dictionary<string, object> flags)
        {
            if (flags == null) return "00000000";
            return Field(DictionaryExtensions.GetString(flags, "Offline", "0") +
                DictionaryExtensions.GetString(flags, "ReceiptPrinted", "0") +
                DictionaryExtensions.GetString(flags, "CardEntry", "0") +
                DictionaryExtensions.GetString(flags, "CommsMethod", "0") +
                DictionaryExtensions.GetString(flags, "Currency", "0") +
                DictionaryExtensions.GetString(flags, "PayPass", "0") +
                DictionaryExtensions.GetString(flags, "UndefinedFlag6", "0") +
                DictionaryExtensions.GetString(flags, "UndefinedFlag7", "0"), 8);
        }

    }
}
