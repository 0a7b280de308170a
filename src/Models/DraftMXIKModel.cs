/*
 * One cached classifier record: product, code, chosen package code, permission, unit and last
 * update time.
 */
using NorbeRex.Helpers;
using System;

namespace NorbeRex.Models;

public class DraftMXIKModel
{
    public string? ProductId { get; set; }
    public string? MXIKCode { get; set; }
    public string? PackageCode { get; set; }
    public bool Permitted { get; set; }
    public string? Unit { get; set; }
    /// <summary>
    /// Update compares the newest value across all records with its freshness cutoff.
    /// </summary>
    public DateTime UpdateAt { get; set; }
}
