/*
 * Record of one fiscalized receipt: the fiscal module's answer (terminal, sequence, sign, time, QR
 * link), payment details, the order link, the refund flag, the sum and the raw JSON, plus a sent
 * flag. It can also reference the order it refunds and the parsed receipt and items.
 */
using NorbeRex.FiscalDriveModels;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using NorbeRex.Helpers;


namespace NorbeRex.Models;

internal class FiscalizedOrder
{
    public string Method { get; set; }
    public string AppletVersion { get; set; }
    public string TerminalId { get; set; }
    public string ReceiptSeq { get; set; }
    public string FiscalSign { get; set; }
    public string DateTime { get; set; }
    public string? QRCodeURL { get; set; }
    public int? QRPaymentProvider { get; set; }
    public string? Phone { get; set; }
    public string? QRPaymentID { get; set; }
    public string? OrderId { get; set; }
    public bool IsRefund { get; set; }
    public decimal Sum { get; set; }
    public string? QRReceiptUUID { get; set; }
    public string? ReceiptExternalId { get; set; }
    public string Json { get; set; }
    /// <summary>
    /// Starts false for every new record.
    /// </summary>
    public bool IsSended { get; set; } = false;
    public FiscalizedOrder? RefundOrder { get; set; }
    public List<Item>? ReceiptItems { get; set; }
    public Receipt? Receipt { get; set; }
    /// <summary>
    /// Both totals are 0 when no parsed receipt is attached; otherwise the receipt's stored amount
    /// is converted with ToSum.
    /// </summary>
    public decimal ReceivedCash => Receipt == null ? 0 : Receipt.ReceivedCash.ToSum();
    public decimal ReceivedCard => Receipt == null ? 0 : Receipt.ReceivedCard.ToSum();
   
}
