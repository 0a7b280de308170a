/*
 * Forwards a fiscal receipt's QR code URL to external payment endpoints, once for each payment
 * made through them. SendQrIfNeeded picks the route from each payment's CardNum prefix, or from
 * settings for delivery orders. SendToClick and SendToPayme read credentials and ids from the
 * CardHolder and CardNum fields, written as comma-separated key:value text and parsed by
 * ParseCardHolder. Each sender checks its inputs, builds a JSON body and fires the POST on a
 * background task, so callers get no result, and responses and HTTP errors only reach the log.
 */
using NorbeRex.Helpers;
using NorbeRex.Models.RKeeperReceiptModels;
using NorbeRex.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace NorbeRex.Services
{
    public static class QrPaymentService
    {
        private const string ClickUrl = "https://api.click.uz/v2/merchant/payment/ofd_data/submit_qrcode";
        private const string PaymeUrl = "https://checkout.paycom.uz/api";

        /// <summary>
        /// Returns nothing; a failure for one payment is logged and the rest of the list is still
        /// handled.
        /// </summary>
        public static void SendQrIfNeeded(FiscalDocument fiscalDocument, string qrCodeUrl, string receiptSeq)
        {
            var payments = fiscalDocument.Receipt.Payments?.PaymentList;
            // With no payment list or an empty QR URL there is nothing to send.
            if (payments == null || string.IsNullOrEmpty(qrCodeUrl))
                return;

            // Takes the data of the first custom property named "PaymeId", or null when the
            // header, its properties or such a property is missing; only the delivery route uses
            // it.
            string rKeeperOrderId = fiscalDocument.Header?.CustomProperties?.CustomProps?
                .Where(f => f.Name == "PaymeId")
                .Select(s => s.Data)
                .FirstOrDefault();
            
            // Each payment takes at most one route, tested in order: a CardNum starting with
            // "Click", then one starting with "PayMe" (both case-insensitive), then the delivery
            // fallback. The fallback needs a configured delivery X-Auth, a PaymeId from above and
            // a payment Code equal to the configured delivery code; it passes "id:" plus the
            // PaymeId so that SendToPayme's parser finds the id.
            foreach (var payment in payments)
            {
                // A payment without CardNum never matches a route.
                if (string.IsNullOrEmpty(payment.CardNum)) continue;

                // Catches only synchronous errors from parsing and hashing; HTTP failures happen
                // later on the background task and are logged there.
                try
                {
                    // Example: CardNum "Click service_id:5, payment_id:9" leaves "service_id:5,
                    // payment_id:9" for SendToClick.
                    if (payment.CardNum.StartsWith("Click", StringComparison.OrdinalIgnoreCase))
                    {
                        var cardNum = payment.CardNum.Replace("Click", string.Empty).Trim();
                        SendToClick(payment.CardHolder, qrCodeUrl, cardNum);
                    }
                    else if (payment.CardNum.StartsWith("PayMe", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: "PayMe id:42" leaves "id:42", which SendToPayme parses into
                        // order id "42".
                        var cardNum = payment.CardNum.Replace("PayMe", string.Empty).Trim();
                        SendToPayme(payment.CardHolder, qrCodeUrl, receiptSeq, cardNum);
                    }
                    else if (!string.IsNullOrEmpty(AppSettings.Default.PAYME_DELIVERY_X_AUTH)
                        && !string.IsNullOrEmpty(rKeeperOrderId)
                        && payment.Code == AppSettings.Default.PAYME_DELIVERY_PAYMENT_CODE)
                    {
                        //проверка делевери
                        SendToPayme(AppSettings.Default.PAYME_DELIVERY_X_AUTH, qrCodeUrl, receiptSeq, "id:" + rKeeperOrderId);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("QrPaymentService -> Error sending QR to " + payment.CardNum + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Needs a CardHolder with merchant_user_id, digest and timestamp keys and a cardNum with
        /// nonzero numeric service_id and payment_id; any missing or bad part logs a warning and
        /// nothing is sent.
        /// </summary>
        private static void SendToClick(string cardHolder, string qrCodeUrl, string cardNum)
        {
            //cardHolder  - MerchantAuth
            //cardNum - ServiceAndMerchantId
            
            if (string.IsNullOrEmpty(cardHolder))
            {
                Logger.Warn("QrPaymentService -> Click: CardHolder is empty, skipping");
                return;
            }
            
            if (string.IsNullOrEmpty(cardNum))
            {
                Logger.Warn("QrPaymentService -> Click: CardNum is empty, skipping");
                return;
            }
            
            var pars = ParseCardHolder(cardHolder);
            string merchantUserId = null;
            string digest = null;
            string timestamp = null;
            if (pars.ContainsKey("merchant_user_id"))
                merchantUserId = pars["merchant_user_id"];
            
            if (pars.ContainsKey("digest"))
                digest = pars["digest"];
            
            if (pars.ContainsKey("timestamp"))
                timestamp = pars["timestamp"];
            
            if (string.IsNullOrEmpty(merchantUserId) || string.IsNullOrEmpty(digest) || string.IsNullOrEmpty(timestamp))
            {
                Logger.Warn("QrPaymentService -> Click: CardHolder is not correct, skipping. CardHolder: " + cardHolder);
                return;
            }
            
            // The Auth header value is the lowercase hex SHA-1 of the three values joined by
            // colons, e.g. the hash of "u1:d1:t1".
            var auth = Sha1(merchantUserId + ":" + digest + ":" + timestamp);
            
            var dict = ParseCardHolder(cardNum);
            long serviceId = 0;
            long paymentId = 0;
            if (dict.ContainsKey("service_id"))
                long.TryParse(dict["service_id"], out serviceId);
            
            if (dict.ContainsKey("payment_id"))
                long.TryParse(dict["payment_id"], out paymentId);
            
            // TryParse leaves 0 on failure, so a missing key, non-numeric text or a literal 0 all
            // end up here.
            if (serviceId == 0 || paymentId == 0)
            {
                Logger.Warn("QrPaymentService -> Click: CardNum is not correct, skipping. CardNum: " + cardNum);
                return;
            }
            
            // The anonymous type's property names become the JSON keys as written:
            // {"service_id":..,"payment_id":..,"qrcode_url":..}.
            var body = new { service_id = serviceId, payment_id = paymentId, qrcode_url = qrCodeUrl };
            var json = JsonConvert.SerializeObject(body);
            Logger.Info("QrPaymentService -> Click POST: " + json);
            
            // Fire-and-forget: the method returns before the request goes out, and the captured
            // auth and json are used on a pool thread.
            Task.Run(async () =>
            {
                try
                {
                    // A new HttpClient is made for each request and disposed after the response
                    // body is read.
                    using (var client = new HttpClient())
                    {
                        // TryAddWithoutValidation adds the custom Auth header without
                        // header-format checks.
                        client.DefaultRequestHeaders.TryAddWithoutValidation("Auth", auth);
                        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
                        var content = new StringContent(json, Encoding.UTF8, "application/json");
                        var response = await client.PostAsync(ClickUrl, content);
                        var responseText = await response.Content.ReadAsStringAsync();
                        Logger.Info($"QrPaymentService -> Click response: {(int)response.StatusCode} {responseText}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("QrPaymentService -> Click HTTP error: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// cardHolder is the X-Auth key, with or without an "X-Auth:" prefix, and cardNum must
        /// parse to a non-empty id; as in SendToClick, any problem before sending only logs a
        /// warning.
        /// </summary>
        public static void SendToPayme(string cardHolder, string qrCodeUrl, string receiptSeq, string cardNum)
        {
            //cardHolder  - X-Auth
            //cardNum - id
            
            if (string.IsNullOrEmpty(cardHolder))
            {
                Logger.Warn("QrPaymentService -> Payme: CardHolder is empty, skipping");
                return;
            }
            
            if (string.IsNullOrEmpty(cardNum))
            {
                Logger.Warn("QrPaymentService -> Payme: CardNum is empty, skipping");
                return;
            }
            
            // Removes every "X-Auth:" occurrence and trims, e.g. "X-Auth: k1" becomes "k1"; a
            // value that was only the prefix becomes empty and is rejected below.
            var auth = cardHolder.Replace("X-Auth:", string.Empty).Trim();
            if (string.IsNullOrEmpty(auth))
            {
                Logger.Warn($"QrPaymentService -> Payme: CardHolder is empty, skipping.");
                return;
            }
            
            // ParseCardHolder keeps all text after the first colon, so "id:ab:12" yields id
            // "ab:12".
            var parsed = ParseCardHolder(cardNum);
            string orderId = null;
            if (parsed.ContainsKey("id"))
                orderId = parsed["id"];
            
            if (string.IsNullOrEmpty(orderId))
            {
                Logger.Warn("QrPaymentService -> Payme: CardNum is not correct, skipping. CardNum: " + cardNum);
                return;
            }
            
            long seq = 0;
            // An empty or non-numeric receiptSeq leaves seq at 0, and 0 is still sent.
            long.TryParse(receiptSeq, out seq);
            
            // The @ escapes the C# keyword, so the JSON key is "params":
            // {"method":"receipts.set_fiscal_data","params":{"id":..,"fiscal_data":{"receipt_seq":..,"terminal_id":<qrCodeUrl>}}}.
            var body = new
            {
                method = "receipts.set_fiscal_data",
                @params = new
                {
                    id = orderId,
                    fiscal_data = new
                    {
                        receipt_seq = seq,
                        terminal_id = qrCodeUrl
                    }
                }
            };
            
            var json = JsonConvert.SerializeObject(body);
            Logger.Info("QrPaymentService -> Payme POST: " + json);
            
            // Same background pattern as SendToClick; the status and body are only logged.
            Task.Run(async () =>
            {
                try
                {
                    using (var client = new HttpClient())
                    {
                        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Auth", auth);
                        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
                        var content = new StringContent(json, Encoding.UTF8, "application/json");
                        var response = await client.PostAsync(PaymeUrl, content);
                        var responseText = await response.Content.ReadAsStringAsync();
                        Logger.Info($"QrPaymentService -> Payme response: {(int)response.StatusCode} {responseText}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("QrPaymentService -> Payme HTTP error: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Splits on commas into key:value pairs and trims both sides, so values cannot contain
        /// commas. Parts with no colon, a leading colon or a trailing colon are skipped, later
        /// duplicates overwrite earlier ones, and keys match regardless of case; null or empty
        /// input gives an empty dictionary. Example: "digest: a1, timestamp:t1, junk" yields
        /// {digest:"a1", timestamp:"t1"}.
        /// </summary>
        private static Dictionary<string, string> ParseCardHolder(string cardHolder)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(cardHolder))
                return result;

            var parts = cardHolder.Split(',');
            foreach (var part in parts)
            {
                var idx = part.IndexOf(':');
                if (idx > 0 && idx < part.Length - 1)
                {
                    var key = part.Substring(0, idx).Trim();
                    var value = part.Substring(idx + 1).Trim();
                    result[key] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Writes each of the 20 hash bytes as two lowercase hex digits, giving a 40-character
        /// string.
        /// </summary>
        private static string Sha1(string input)
        {
            var sb = new StringBuilder();
            using (var sha1 = SHA1.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = sha1.ComputeHash(bytes);
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }
    }
}
