/*
 * One pending Multibank submission: the receipt JSON and method, with the timing, retry count and
 * last error of its delivery attempts.
 */
using NorbeRex.Helpers;
using System;

namespace NorbeRex.Models;

public class MultibankQueueItem
{
    public long Id { get; set; }
    public string ReceiptJson { get; set; }
    public string Method { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Null until the first attempt is made.
    /// </summary>
    public DateTime? LastAttempt { get; set; }
    public int RetryCount { get; set; }
    public string? ErrorMessage { get; set; }
}
