/*
 * Translates between fixed-width TCP message content and REST payload maps. Each To...Request
 * method reads fields at fixed offsets through Fixed.Get and returns a map with PascalCase keys.
 * ToTransactionResponse and ToGetLastTransactionResponse go the other way, flattening an
 * ApiResult's Response into one fixed-width reply. Missing input fields take per-field defaults,
 * and missing response fields fall back to values derived from the HTTP outcome.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LinklyTcpRestBridge
{
    internal static class TcpMapper
    {
        /// <summary>
        /// Offsets count from the start of the content, so index 2 is the first merchant digit.
        /// Padded fields keep their trailing spaces, so a short TxnRef stays padded. Amounts become
        /// longs, and the training and tip flags become booleans that are true only for "1".
        /// </summary>
        public static Dictionary<string, object> ToTransactionRequest(string c)
        {
            // The tag block's three-digit length sits at index 153, with its entries following.
            Dictionary<string, object> pad = Fixed.GetPad(c, 153);
            Dictionary<string, object> analysis = new Dictionary<string, object>
            {
                { "Merchant", Fixed.Get(c, 2, 2, "00") },
                { "TxnType", Fixed.Get(c, 4, 1, "P") },
                { "TrainingMode", Fixed.Get(c, 5, 1, "0") == "1" },
                { "EnableTip", Fixed.Get(c, 6, 1, "0") == "1" },
                { "AmtCash", Fixed.ToLong(Fixed.Get(c, 7, 9, "0")) },
                { "AmtPurchase", Fixed.ToLong(Fixed.Get(c, 16, 9, "0")) },
                { "AuthCode", Fixed.Get(c, 25, 6, "") },
                { "TxnRef", Fixed.Get(c, 31, 16, "") },
                { "ReceiptAutoPrint", Fixed.Get(c, 47, 1, "9") },
                { "CutReceipt", Fixed.Get(c, 48, 1, "0") },
                { "PanSource", Fixed.Get(c, 49, 1, " ") },
                { "Pan", Fixed.Get(c, 50, 20, "") },
                { "DateExpiry", Fixed.Get(c, 70, 4, "") },
                { "Track2", Fixed.Get(c, 74, 40, "") },
                { "AccountType", Fixed.Get(c, 114, 1, " ") },
                { "Application", Fixed.Get(c, 115, 2, "00") },
                { "RRN", Fixed.Get(c, 117, 12, "") },
                { "CurrencyCode", Fixed.Get(c, 129, 3, "AUD").Trim().Length == 0 ? "AUD" : Fixed.Get(c, 129, 3, "AUD") },
                { "OriginalTxnType", Fixed.Get(c, 132, 1, "P") },
                { "Date", Fixed.Get(c, 133, 6, "") },
                { "Time", Fixed.Get(c, 139, 6, "") }
            };
            // The tag block is attached only when it parsed at least one entry, so an empty one is
            // never sent.
            if (pad.Count > 0) analysis["PurchaseAnalysisData"] = pad;
            return analysis;
        }

        /// <summary>
        /// Builds a request directly rather than from a frame, with a reference taken from local
        /// time down to ten-thousandths of a second.
        /// </summary>
        public static Dictionary<string, object> ToManualTestTransaction(string txnType, long cents)
        {
            DateTime now = DateTime.Now;
            // TxnRef max 16 chars. yyMMddHHmmss (12) + 4 fractional-second digits = 16 chars exactly.
            string txnRef = now.ToString("yyMMddHHmmssffff");
            if (txnRef.Length > 16) txnRef = txnRef.Substring(0, 16);

            Dictionary<string, object> pad = new Dictionary<string, object>
            {
                { "AMT", cents.ToString() },
                { "NME", "Linkly Bridge" },
                { "VER", "1.0.0" },
                { "OPR", "TEST" },
                { "PCM", "00000000" },
            };
            // RFN is only sent on refunds.
            if (txnType == "R") pad["RFN"] = "TESTREFUND";

            return new Dictionary<string, object>
            {
                { "Merchant", "00" },
                { "TxnType", txnType },
                { "AmtPurchase", cents },
                { "TxnRef", txnRef },
                { "CurrencyCode", "AUD" },
                { "CutReceipt", "0" },
                { "ReceiptAutoPrint", "9" },
                { "Application", "00" },
                { "PurchaseAnalysisData", pad },
            };
        }

        public static Dictionary<string, object> ToLogonRequest(string c)
        {
            // Logon layout: type at index 1, merchant at 2–3, receipt print at 4, cut at 5.
            Dictionary<string, object> result = Basic(c, 2);
            result["LogonType"] = Fixed.Get(c, 1, 1, " ");
            result["ReceiptAutoPrint"] = Fixed.Get(c, 4, 1, "9");
            result["CutReceipt"] = Fixed.Get(c, 5, 1, "0");
            return result;
        }

        public static Dictionary<string, object> ToSettlementRequest(string c)
        {
            // Same layout as logon, with the settlement type at index 1 and a reset-totals flag at
            // index 6 that is true only for "1".
            Dictionary<string, object> result = Basic(c, 2);
            result["SettlementType"] = Fixed.Get(c, 1, 1, "S");
            result["ReceiptAutoPrint"] = Fixed.Get(c, 4, 1, "9");
            result["CutReceipt"] = Fixed.Get(c, 5, 1, "0");
            result["ResetTotals"] = Fixed.Get(c, 6, 1, "0") == "1";
            return result;
        }

        public static Dictionary<string, object> ToStatusRequest(string c)
        {
            Dictionary<string, object> result = Basic(c, 2);
            result["StatusType"] = Fixed.Get(c, 1, 1, "0");
            return result;
        }

        public static Dictionary<string, object> ToQueryCardRequest(string c)
        {
            // Here the merchant sits at index 4 rather than 2.
            Dictionary<string, object> result = Basic(c, 4);
            result["QueryCardType"] = Fixed.Get(c, 1, 1, "0");
            return result;
        }


        public static Dictionary<string, object> ToConfigureMerchantRequest(string c)
        {
            // Unlike the other non-transaction requests, Application is read from index 44 instead
            // of being fixed at "00", and Timeout is parsed as a number.
            return new Dictionary<string, object>
            {
                { "Merchant", Fixed.Get(c, 2, 2, "00") },
                { "Aiic", Fixed.Get(c, 4, 11, "") },
                { "Nii", Fixed.Get(c, 15, 3, "") },
                { "Caid", Fixed.Get(c, 18, 15, "") },
                { "Catid", Fixed.Get(c, 33, 8, "") },
                { "Timeout", Fixed.ToLong(Fixed.Get(c, 41, 3, "0")) },
                { "Application", Fixed.Get(c, 44, 2, "00") }
            };
        }

        public static Dictionary<string, object> ToReprintReceiptRequest(string c)
        {
            // Reads the cut flag at index 4 and the print flag at 5, the reverse of logon and
            // settlement. The original reference is trimmed so padding is not sent.
            Dictionary<string, object> r = Basic(c, 2);
            r["ReprintType"] = Fixed.Get(c, 1, 1, "1");
            r["CutReceipt"] = Fixed.Get(c, 4, 1, "0");
            r["ReceiptAutoPrint"] = Fixed.Get(c, 5, 1, "9");
            r["OriginalTxnRef"] = Fixed.Get(c, 8, 16, "").Trim();
            return r;
        }


        /// <summary>
        /// The reply starts with the command text, a 0 and the success flag, followed by the
        /// fixed-width fields in this order. When the JSON lacks them, success follows HttpSuccess,
        /// the code is 00 or 99, and the text is OK or ErrorText cut to 20 characters. Amounts are
        /// nine zero-padded digits. The tag block is prefixed by its own length, so "AMT003100"
        /// goes out as "009AMT003100".
        /// </summary>
        public static string ToTransactionResponse(string command, ApiResult result)
        {
            Dictionary<string, object> r = result.Response;
            DateTime now = DictionaryExtensions.GetDate(r, "Date", DateTime.Now);
            DateTime settlement = DictionaryExtensions.GetDate(r, "DateSettlement", now);
            string pad = Fixed.ToPad(DictionaryExtensions.GetDictionary(r, "PurchaseAnalysisData"));
            return command + "0" +
                Fixed.BoolFlag(DictionaryExtensions.GetBool(r, "Success", result.HttpSuccess)) +
                Fixed.Field(DictionaryExtensions.GetString(r, "ResponseCode", result.HttpSuccess ? "00" : "99"), 2) +
                Fixed.Field(DictionaryExtensions.GetString(r, "ResponseText", result.HttpSuccess ? "OK" : result.ErrorText), 20) +
                Fixed.Field(DictionaryExtensions.GetString(r, "Merchant", "00"), 2) +
                Fixed.Field(DictionaryExtensions.GetString(r, "TxnType", " "), 1) +
                Fixed.Field(DictionaryExtensions.GetString(r, "AccountType", " "), 7) +
                Fixed.Amount(DictionaryExtensions.GetLong(r, "AmtCash")) +
                Fixed.Amount(DictionaryExtensions.GetLong(r, "AmtPurchase")) +
                Fixed.Amount(DictionaryExtensions.GetLong(r, "AmtTip")) +
                Fixed.Field(DictionaryExtensions.GetString(r, "AuthCode", ""), 6) +
                Fixed.Field(DictionaryExtensions.GetString(r, "TxnRef", ""), 16) +
                Fixed.Number(DictionaryExtensions.GetLong(r, "Stan"), 6) +
                Fixed.Field(DictionaryExtensions.GetString(r, "Caid", ""), 15) +
                Fixed.Field(DictionaryExtensions.GetString(r, "Catid", ""), 8) +
                Fixed.Field(DictionaryExtensions.GetString(r, "DateExpiry", ""), 4) +
                Fixed.Field(settlement.ToString("ddMM"), 4) +
                Fixed.Field(now.ToString("ddMMyy"), 6) +
                Fixed.Field(now.ToString("HHmmss"), 6) +
                Fixed.Field(DictionaryExtensions.GetString(r, "CardType", ""), 20) +
                Fixed.Field(DictionaryExtensions.GetString(r, "Pan", ""), 20) +
                Fixed.Field(DictionaryExtensions.GetString(r, "Track2", ""), 40) +
                Fixed.Field(DictionaryExtensions.GetString(r, "RRN", ""), 12) +
                Fixed.Field(DictionaryExtensions.GetString(r, "CardName", ""), 2) +
                Fixed.Field(Fixed.TxnFlags(DictionaryExtensions.GetDictionary(r, "TxnFlags")), 8) +
                Fixed.BoolFlag(DictionaryExtensions.GetBool(r, "BalanceReceived", false)) +
                Fixed.Amount(DictionaryExtensions.GetLong(r, "AvailableBalance")) +
                Fixed.Amount(DictionaryExtensions.GetLong(r, "ClearedFundsBalance")) +
                Fixed.Number(pad.Length, 3) + pad;
        }

        /// <summary>
        /// Reuses the transaction layout but replaces its first three characters (N, 0, success)
        /// with four: N, 0, a recovered flag and a success flag, so the reply is one character
        /// longer. The recovered flag is set only when the HTTP call succeeded and recovered is
        /// true, and the success flag defaults to 0. A recovered approved result starts "N011".
        /// </summary>
        public static string ToGetLastTransactionResponse(ApiResult result, bool recovered)
        {
            string data = ToTransactionResponse("N", result);
            return "N0" + Fixed.BoolFlag(result.HttpSuccess && recovered) +
                Fixed.BoolFlag(DictionaryExtensions.GetBool(result.Response, "Success", false)) +
                data.Substring(3);
        }

        /// <summary>
        /// Application is always "00"; callers choose only the merchant offset.
        /// </summary>
        private static Dictionary<string, object> Basic(string c, int merchantIndex)
        {
                return new Dictionary<string, object> { { "Merchant", Fixed.Get(c, merchantIndex, 2, "00") }, { "Application", "00" } };
        }
    }
}
