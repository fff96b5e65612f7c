using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlroDor.Core.Models;

/// <summary>
/// A printer found on the network or restored from a saved config, with what it supports, the
/// drivers found for it, and what the user chose to install.
/// </summary>
public class PrinterInfo : INotifyPropertyChanged
{
    private bool _isSelected;

    public PrinterInfo()
    {
    }

    public PrinterInfo(string ip)
    {
        IP = ip;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    // Identity and reachability
    public string IP { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public bool IsReachable { get; set; }
    public bool IsSuccess { get; set; }
    public string StatusMessage { get; set; } = string.Empty;

    // Capabilities (database, IPP or discovery)
    public bool SupportCheckCompleted { get; set; }
    public bool IppQueried { get; set; }
    public bool SupportsColor { get; set; }
    public bool SupportsDuplex { get; set; }
    public bool SupportsManualFeed { get; set; }
    public bool SupportsA3 { get; set; }
    public bool SupportsFax { get; set; }
    public bool SupportsScanner { get; set; }
    public bool SupportsEscl { get; set; }
    /// <summary>0 Inkjet, 1 Laser, -1 unknown (PrinterMethodType).</summary>
    public int PrinterMethod { get; set; } = -1;
    public int? PrinterTypeId { get; set; }
    public string? PrinterTypeName { get; set; }

    // Drivers from the catalog server
    public bool DriverLookupFailed { get; set; }
    public string? DriverLookupFailureMessage { get; set; }
    public DriverSearchResult? StandardDriver { get; set; }
    public DriverSearchResult? CompatibilityDriver { get; set; }
    public DriverSearchResult? ScannerDriver { get; set; }
    public DriverSearchResult? FaxDriver { get; set; }
    public List<DriverInstallProfile> DriverInstallProfiles { get; set; } = new();
    public string? CompatibleTargetModel { get; set; }

    // Scanner identity (WSD, eSCL)
    public string? ScannerHardwareId { get; set; }
    public string? ScannerUuid { get; set; }
    public string? ScannerSerial { get; set; }
    public bool HasScannerPageResponse { get; set; }
    public bool EsclValidationAttempted { get; set; }
    public string? EsclProbeDebugText { get; set; }
    public string? EsclBaseUri { get; set; }

    // Install choices
    public string PrinterName { get; set; } = string.Empty;
    public string? PortName { get; set; }
    public bool IncludeIpInName { get; set; }
    public bool EnableBidirectionalPort { get; set; }
    public bool IsDefaultPrinter { get; set; }
    public bool InstallMono { get; set; }
    public bool InstallColor { get; set; }
    public bool InstallScanner { get; set; }
    public bool InstallFax { get; set; }
    public bool InstallNaps2 { get; set; }
    public bool Naps2Profile { get; set; }
    public bool MonitoringProgramInstallRequested { get; set; }
    public bool ForceShowA3Options { get; set; }
    public PaperSizeOptions A4Options { get; set; } = new();
    public PaperSizeOptions A3Options { get; set; } = new();

    // Where a restored entry came from
    public object? AutoInstallConfig { get; set; }
    public string? BackupId { get; set; }
    public string? BackupTargetId { get; set; }
    public string? DeviceGroupKey { get; set; }

    /// <summary>
    /// The server classes the device as a plain printer (its type is known and is not a
    /// 복합기), so no scanner is installed for it.
    /// </summary>
    public bool IsScannerInstallBlockedByType =>
        !string.IsNullOrWhiteSpace(PrinterTypeName) && !PrinterTypeName.Contains("복합기");

    public bool CanInstallScanner => SupportsScanner && !IsScannerInstallBlockedByType;

    /// <summary>Fax queues need the fax driver from the catalog.</summary>
    public bool CanInstallFax => FaxDriver != null;

    /// <summary>
    /// The catalog server's eSCL hint; an unknown (null) hint keeps what is known.
    /// </summary>
    public void ApplyServerSupportsEsclHint(bool? supportsEscl)
    {
        if (supportsEscl.HasValue)
        {
            SupportsEscl = supportsEscl.Value;
        }
    }

    /// <summary>
    /// A scanner without a WSD identity can still be set up through its eSCL address.
    /// </summary>
    public bool HasEsclProfileOnlyFallback() => SupportsEscl && !string.IsNullOrWhiteSpace(EsclBaseUri);

    /// <summary>
    /// Default choices from the capabilities: an A4 mono queue, and a colour one when the printer
    /// prints colour, both simplex by default with duplex offered when supported; A3 queues stay
    /// off until chosen; the scanner (and its NAPS2 profile) when one can be installed.
    /// </summary>
    public void ApplyDefaultPrinterSettings()
    {
        InstallMono = true;
        InstallColor = SupportsColor;
        A4Options = new PaperSizeOptions
        {
            InstallMono = true,
            MonoSimplex = true,
            MonoDuplex = SupportsDuplex,
            MonoDefault = DefaultOption.Simplex,
            InstallColor = SupportsColor,
            ColorSimplex = SupportsColor,
            ColorDuplex = SupportsColor && SupportsDuplex,
            ColorDefault = SupportsColor ? DefaultOption.Simplex : DefaultOption.None,
            IsLongEdge = true
        };
        A3Options = new PaperSizeOptions { IsLongEdge = true };
        InstallScanner = CanInstallScanner;
        Naps2Profile = InstallScanner;
    }

    /// <summary>
    /// A copy with its own paper options and no subscribers; drivers and other references are
    /// shared.
    /// </summary>
    public PrinterInfo Clone()
    {
        var copy = (PrinterInfo)MemberwiseClone();
        copy.PropertyChanged = null;
        copy.A4Options = A4Options.Clone();
        copy.A3Options = A3Options.Clone();
        return copy;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Install choices for one paper size: which queues (mono, colour), their options and defaults.
/// </summary>
public class PaperSizeOptions
{
    public bool InstallMono { get; set; }
    public bool MonoSimplex { get; set; }
    public bool MonoDuplex { get; set; }
    public bool MonoRearTray { get; set; }
    public bool MonoIsDefault { get; set; }
    public DefaultOption MonoDefault { get; set; }
    public bool UseMonoCompatibility { get; set; }
    public bool InstallColor { get; set; }
    public bool ColorSimplex { get; set; }
    public bool ColorDuplex { get; set; }
    public bool ColorRearTray { get; set; }
    public bool ColorHighQuality { get; set; }
    public bool ColorIsDefault { get; set; }
    public DefaultOption ColorDefault { get; set; }
    public bool UseColorCompatibility { get; set; }
    public bool IsLongEdge { get; set; }

    public PaperSizeOptions Clone() => (PaperSizeOptions)MemberwiseClone();
}
