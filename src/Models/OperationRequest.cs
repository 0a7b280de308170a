/*
 * Holds one operation request as Newtonsoft.Json binds it. Each property maps to a fixed JSON key,
 * mostly snake_case, while ExtraInfo and RefundInfo use PascalCase keys. Nearly all sums and
 * identifiers stay as strings, so parsing them falls to whoever reads them; the two
 * received-payment fields are the exception. The item list is kept as a raw JArray, not as typed
 * objects. Two helpers turn the string operation type and shift id into typed values, using
 * fallbacks instead of throwing.
 */
using NorbeRex.FiscalDriveModels;
using NorbeRex.Printers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace NorbeRex.Models
{
    public class OperationRequest
    {
        [JsonProperty("module_operation_type")]
        public string ModuleOperationType { get; set; }

        [JsonProperty("receipt_gnk_time")]
        public string ReceiptGnkTime { get; set; }

        [JsonProperty("receipt_cashier_name")]
        public string ReceiptCashierName { get; set; }

        [JsonProperty("shift_id")]
        public string ShiftId { get; set; }

        [JsonProperty("module_gnk_terminalid")]
        public string ModuleGnkTerminalId { get; set; }

        [JsonProperty("receipt_id")]
        public string ReceiptId { get; set; }

        [JsonProperty("receipt_external_id")]
        public string ReceiptExternalId { get; set; }


        [JsonProperty("receipt_sum")]
        public string ReceiptSum { get; set; }
        
        [JsonProperty("module_operation_sum_cash")]
        public string ModuleOperationSumCash { get; set; }

        [JsonProperty("module_operation_sum_card")]
        public string ModuleOperationSumCard { get; set; }

        [JsonProperty("module_operation_sum_return")]
        public string ModuleOperationSumReturn { get; set; }

        [JsonProperty("module_operation_sum_input")]
        public string ModuleOperationSumInput { get; set; }

        [JsonProperty("module_operation_sum_sales")]
        public string ModuleOperationSumSales { get; set; }

        [JsonProperty("app")]
        public string App { get; set; }

        [JsonProperty("demo")]
        public string Demo { get; set; }

        /// <summary>
        /// Bound as long rather than string like the other sums, so this value arrives already
        /// numeric; an absent key leaves 0.
        /// </summary>
        [JsonProperty("receipt_gnk_receivedcash")]
        public long ReceiptGnkReceivedCash { get; set; }

        [JsonProperty("receipt_gnk_receivedcard")]
        public long ReceiptGnkReceivedCard { get; set; }

        [JsonProperty("receipt_gnk_terminalid")]
        public string ReceiptGnkTerminalId { get; set; }

        // For JSON serialization/deserialization
        [JsonProperty("items")]
        public JArray ItemsJson { get; set; }

        [JsonProperty("location")]
        public Location Location { get; set; }

        /// <summary>
        /// The key is PascalCase, unlike the snake_case keys around it, so the sender must use
        /// exactly "ExtraInfo" and "RefundInfo".
        /// </summary>
        [JsonProperty("ExtraInfo")]
        public ExtraInfo ExtraInfo { get; set; }

        [JsonProperty("RefundInfo")]
        public RefundInfo RefundInfo { get; set; }

        [JsonProperty("receipt_sale_id")]
        public string ReceiptSaleId { get; set; }

        [JsonProperty("credit_fiscal_sign")]
        public string CreditFiscalSign { get; set; }

        [JsonProperty("contractor_name")]
        public string ContractorName { get; set; }

        [JsonProperty("client_name")]
        public string ClientName { get; set; }

        [JsonProperty("client_id")]
        public string ClientId { get; set; }

        /// <summary>
        /// Parses ModuleOperationType and falls back to 0 when it is null, empty or not an integer.
        /// For example, "3" gives 3 and "abc" gives 0, so a real 0 cannot be told apart from a
        /// failed parse.
        /// </summary>
        public int GetOperationType()
        {
            return int.TryParse(ModuleOperationType, out var result) ? result : 0;
        }

        /// <summary>
        /// Returns the parsed ShiftId when it is a valid GUID. Otherwise a fresh random GUID is
        /// made on every call, so a caller that needs the same id twice must keep the first result.
        /// </summary>
        public Guid GetOrCreateShiftId()
        {
            return !string.IsNullOrWhiteSpace(ShiftId) && Guid.TryParse(ShiftId, out var guid)
                ? guid
                : Guid.NewGuid();
        }
        
    }
}
