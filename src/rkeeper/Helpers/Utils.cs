/*
 * Provides shared helpers for the point-of-sale integration. CheckCommandResult and
 * CheckCrmCommandResult turn error attributes in an XML reply into RKeeperException, and the
 * CreateHttpResponseString family serializes anonymous objects into the JSON replies the service
 * sends. Every reply reads the cash register's blocked flag and billing text from AppSettings at
 * call time, and most also add the serial number from GetSN and the application version and URL
 * from MainWindow. The remaining methods stand alone: a fallback location, repairs for garbled
 * Cyrillic and stray ampersands, and a ping-based connectivity check.
 */
using Microsoft.Win32;
using MXIKService.Helpers;
using NorbeRex;
using NorbeRex.FiscalDriveModels;
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Printing;
using System.Text.RegularExpressions;
using System.Management;

namespace rkeeper.Helpers
{
    public static class Utils
    {
        /// <summary>
        /// Проверяет результат команды
        /// </summary>
        /// <param name="xml">XML документ для проверки</param>
        /// <returns><see cref="System.Xml.XmlElement"/></returns>
        public static XmlElement CheckCommandResult(string xml)
        {
#pragma warning disable CS8603 // Possible null reference return.
            // Blank input throws ArgumentNullException before parsing, and malformed XML throws
            // from LoadXml.
            if (string.IsNullOrWhiteSpace(xml))
                throw new ArgumentNullException(nameof(xml));

            var document = new XmlDocument();
            document.LoadXml(xml);

            if(document == null)
            {
                throw new Exception("XmlDocument is null");
            }
            if(document.DocumentElement == null)
            {
                throw new Exception("XmlDocument DocumentElement is null");
            }

            XmlElement commandResult = null;
            try
            {
                // The indexer returns the first direct child of the root named CommandResult, or
                // null; with null no check happens and null is returned.
                commandResult = document?.DocumentElement["CommandResult"];
            }
            catch
            {
                throw new Exception("XmlDocument DocumentElement CommandResult not found");
            }
            if (commandResult != null)
            {
                try
                {
                    // A CommandResult without a Status attribute counts as success.
                    if (commandResult.HasAttribute("Status"))
                    {
                        // The comparison ignores case, so "ok" passes, while an empty or
                        // whitespace Status fails.
                        if (string.IsNullOrWhiteSpace(commandResult.Attributes["Status"]?.Value) || 
                            commandResult.Attributes["Status"]?.Value.ToUpper() != "OK") {
                            // The error code and error text stay empty strings when their
                            // attributes are absent.
                            string rk7ErrorN = string.Empty;
                            if (commandResult.HasAttribute("RK7ErrorN"))
                            {
                                rk7ErrorN = commandResult.Attributes["RK7ErrorN"]?.Value;
                            }
                            string errorText = string.Empty;
                            if(commandResult.HasAttribute("ErrorText"))
                            {
                                errorText = commandResult.Attributes["ErrorText"]?.Value;
                            }
                            throw new RKeeperException(errorText, rk7ErrorN);
                        }
                    }
                }
                catch(RKeeperException)
                {
                    // Rethrown as is so callers can still catch RKeeperException by type instead
                    // of receiving the wrapper below.
                    throw;
                }
                catch(Exception exception)
                {
                    // Any other failure while reading attributes is wrapped with the element's XML
                    // as the message.
                    throw new Exception(commandResult.OuterXml, exception);
                }
            }
            return commandResult;
#pragma warning restore CS8603 // Possible null reference return.
        }

        /// <summary>
        /// document["Data"] matches only when the root element is named Data. An error is raised
        /// only when it carries both ErrorCode and ErrorText; any other reply passes silently.
        /// </summary>
        public static void CheckCrmCommandResult(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);

            XmlElement dataElem = document["Data"];
            if(dataElem != null && dataElem.HasAttribute("ErrorCode") && dataElem.HasAttribute("ErrorText"))
            {
                throw new RKeeperException(dataElem.Attributes["ErrorText"].Value, dataElem.Attributes["ErrorCode"].Value);
            }
        }

        /// <summary>
        /// Anonymous-object property names become the JSON keys, so renaming a local here changes
        /// the reply. jsonrpc and id are written only when both are given. In this overload
        /// errorText repeats cashboxError: one of two fixed phrases chosen by
        /// MultibankIsCashboxBlocked and passed through Transliter.Translate, followed by the
        /// translated MultibankCashboxBillingInfo.
        /// </summary>
        public static string CreateHttpResponseString(bool isSuccess, int statusCode, string jsonrpc = null, int? id = null)
        {
            if(jsonrpc != null && id != null)
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(new { jsonrpc, id, isSuccess, statusCode, errorText = Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Касса заблокирована. " : "Касса не заблокирована. ") + Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankCashboxBillingInfo), cashboxError = Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Касса заблокирована. " : "Касса не заблокирована. ") + Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankCashboxBillingInfo), cashboxIsBlocked = NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked, garudaInfo = new { RegistrationNumber = GetSN() }, ApplicationVersion = MainWindow.GetAppVersion(), ApplicationUrl = MainWindow.GetAppUrl() });
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { isSuccess, statusCode, errorText = Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Касса заблокирована. " : "Касса не заблокирована. ") + Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankCashboxBillingInfo), cashboxError = Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Касса заблокирована. " : "Касса не заблокирована. ") + Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankCashboxBillingInfo), cashboxIsBlocked = NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked, garudaInfo = new { RegistrationNumber = GetSN() }, ApplicationVersion = MainWindow.GetAppVersion(), ApplicationUrl = MainWindow.GetAppUrl() });
        }

        /// <summary>
        /// Same shape as above, but errorText comes from the caller while cashboxError is still
        /// built from settings.
        /// </summary>
        public static string CreateHttpResponseString(bool isSuccess, int statusCode, string errorText, string jsonrpc = null, int? id = null)
        {
            if (jsonrpc != null && id != null)
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(new { jsonrpc, id, isSuccess, statusCode, errorText, cashboxError = Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Касса заблокирована. " : "Касса не заблокирована. ") + Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankCashboxBillingInfo), cashboxIsBlocked = NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked, garudaInfo = new { RegistrationNumber = GetSN() }, ApplicationVersion = MainWindow.GetAppVersion(), ApplicationUrl = MainWindow.GetAppUrl() });
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { isSuccess, statusCode, errorText, cashboxError = Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Касса заблокирована. " : "Касса не заблокирована. ") + Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankCashboxBillingInfo), cashboxIsBlocked = NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked, garudaInfo = new { RegistrationNumber = GetSN() }, ApplicationVersion = MainWindow.GetAppVersion(), ApplicationUrl = MainWindow.GetAppUrl() });
        }

        /// <summary>
        /// jsonrpc and id are always written, as null when not given, because Newtonsoft includes
        /// null members by default. tasnif_not_available is added, and ApplicationVersion and
        /// ApplicationUrl are left out.
        /// </summary>
        public static string CreateHttpResponseStringWithTasnifCheck(bool isSuccess, int statusCode, string errorText, bool tasnif_not_available = false, string jsonrpc = null, int? id = null)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { jsonrpc, id, isSuccess, statusCode, errorText, tasnif_not_available, cashboxError = Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Касса заблокирована. " : "Касса не заблокирована. ") + Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankCashboxBillingInfo), cashboxIsBlocked = NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked, garudaInfo = new { RegistrationNumber = GetSN() } });
        }

        /// <summary>
        /// resultText goes under the key "result"; this reply has no garudaInfo, jsonrpc or id.
        /// </summary>
        public static string CreateHttpResponseString(bool isSuccess, int statusCode, string errorText, string resultText)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { isSuccess, statusCode, errorText, result = resultText, cashboxError = Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Касса заблокирована. " : "Касса не заблокирована. ") + Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankCashboxBillingInfo), cashboxIsBlocked = NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked, ApplicationVersion = MainWindow.GetAppVersion(), ApplicationUrl = MainWindow.GetAppUrl() });
        }

        /// <summary>
        /// result is serialized as nested JSON under "result" rather than as a string.
        /// </summary>
        public static string CreateHttpResponseString(bool isSuccess, int statusCode, string errorText, object result)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { isSuccess, statusCode, errorText, result, cashboxError = Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Касса заблокирована. " : "Касса не заблокирована. ") + Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankCashboxBillingInfo), cashboxIsBlocked = NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked, ApplicationVersion = MainWindow.GetAppVersion(), ApplicationUrl = MainWindow.GetAppUrl() });
        }

        public static string CreateHttpResponseString(bool isSuccess, int statusCode, string errorText, object receipt, object result)
        {
            // save_url is read from Settings, not AppSettings, unlike the cash register fields
            // beside it.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { isSuccess, statusCode, errorText, receipt, result, save_url = NorbeRex.Properties.Settings.Default.SaveFiscalLink, cashboxError = Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Касса заблокирована. " : "Касса не заблокирована. ") + Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankCashboxBillingInfo), cashboxIsBlocked = NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked, ApplicationVersion = MainWindow.GetAppVersion(), ApplicationUrl = MainWindow.GetAppUrl() });
        }

        /// <summary>
        /// id is not nullable here, so it is always written together with jsonrpc.
        /// </summary>
        public static string CreateHttpResponseString(bool isSuccess, int statusCode, string errorText, object result, string jsonrpc, int id)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { jsonrpc, id, isSuccess, statusCode, errorText, result, cashboxError = Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked ? "Касса заблокирована. " : "Касса не заблокирована. ") + Transliter.Translate(NorbeRex.Properties.AppSettings.Default.MultibankCashboxBillingInfo), cashboxIsBlocked = NorbeRex.Properties.AppSettings.Default.MultibankIsCashboxBlocked, ApplicationVersion = MainWindow.GetAppVersion(), ApplicationUrl = MainWindow.GetAppUrl() });
        }

        /// <summary>
        /// Configured coordinates are used only when both are strictly positive; otherwise a fixed
        /// default pair is returned. For example, latitude 0 with longitude 69 falls back to the
        /// default. Any exception while reading settings is written to the console and the log, and
        /// the same default is returned.
        /// </summary>
        public static Location GetLocation()
        {
            try
            {
                double latitude = NorbeRex.Properties.AppSettings.Default.RKeeperLatitude;
                double longitude = NorbeRex.Properties.AppSettings.Default.RKeeperLongitude;
                if(latitude > 0 && longitude > 0)
                {
                    return new Location()
                    {
                        Latitude = latitude,
                        Longitude = longitude
                    };
                }
                return new Location()
                {
                    Latitude = 41.3111,
                    Longitude = 69.2797
                };
            }
            catch(Exception ex)
            {
                Console.WriteLine($"Utils -> GetLocation -> Exception: {ex}");
                NorbeRex.Helpers.Logger.Info($"Utils -> GetLocation -> Exception: {ex}");
                return new Location()
                {
                    Latitude = 41.3111,
                    Longitude = 69.2797
                };
            }
        }

        /// <summary>
        /// Returns text unchanged when it is null or empty, already contains a Cyrillic letter, or
        /// contains neither 'Ð' nor 'Ñ'. Otherwise each character is turned back into a
        /// windows-1252 byte and the bytes are read as UTF-8.
        /// </summary>
        public static string FixBrokenEncoding(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // Если текст уже в нормальном состоянии, оставляем как есть
            if (Regex.IsMatch(text, @"[А-Яа-яЁё]")) return text;

            // Исправляем Mojibake Ð ¥Ñ€... -> настоящий русский
            if (text.Contains("Ð") || text.Contains("Ñ"))
                return Encoding.UTF8.GetString(Encoding.GetEncoding("windows-1252").GetBytes(text));

            return text;
        }

        /// <summary>
        /// Escapes every '&amp;' not followed by amp, lt, gt, quot, apos or a numeric reference and
        /// ';'. So "A &amp; B" becomes "A &amp;amp; B" and "&amp;lt;" is kept, while "&amp;nbsp;"
        /// becomes "&amp;amp;nbsp;" because nbsp is not in the list.
        /// </summary>
        public static string FixAmpersands(string xml)
        {
            // Найти все & которые НЕ являются кодом entity и заменить их
            return Regex.Replace(xml, @"&(?!(?:amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;");
        }

        /// <summary>
        /// RKeeperFiscalSn wins when it is non-empty; otherwise FiscalSN is used, and a null
        /// FiscalSN gives an empty string, so the result is never null.
        /// </summary>
        public static string GetSN()
        {
            if (!string.IsNullOrEmpty(NorbeRex.Properties.AppSettings.Default.RKeeperFiscalSn))
            {
                return NorbeRex.Properties.AppSettings.Default.RKeeperFiscalSn;
            }
            else
            {
                return NorbeRex.Properties.AppSettings.Default.FiscalSN ?? string.Empty;
            }
        }

        /// <summary>
        /// Sends one ping to AppSettings.InternetCheckAddress with a 1000 ms timeout; any status other than Success,
        /// such as TimedOut, gives false. Only PingException is caught and logged, and other
        /// exceptions reach the caller.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            try
            {
                using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
                {
                    System.Net.NetworkInformation.PingReply reply = ping.Send(NorbeRex.Properties.AppSettings.Default.InternetCheckAddress, 1000);
                    return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
                }
            }
            catch (System.Net.NetworkInformation.PingException ex)
            {
                NorbeRex.Helpers.Logger.Error("DriverRegister Ping Exception", ex);
                return false;
            }
        }

    }
}
