using System;

namespace AlroDor.Core.Models;

/// <summary>
/// Time limits of a search for one printer by IP.
/// </summary>
public class PrinterSearchTimingOptions
{
    /// <summary>Per SNMP request.</summary>
    public int SnmpTimeoutMilliseconds { get; set; } = 3000;

    /// <summary>For the whole search; past it the search is cancelled.</summary>
    public TimeSpan TotalTimeout { get; set; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// Outcome of a search for one printer by IP.
/// </summary>
public class ManualPrinterSearchResult
{
    public ManualPrinterSearchStatus Status { get; set; }
    public PrinterInfo? PrinterInfo { get; set; }
    public DbDriverSearchResult? DriverSearchResult { get; set; }
    /// <summary>Why a device that was found cannot be installed.</summary>
    public string? NotInstallableReason { get; set; }
    public string? ErrorMessage { get; set; }
}
