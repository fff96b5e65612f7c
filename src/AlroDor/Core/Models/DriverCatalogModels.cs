using System.Collections.Generic;

namespace AlroDor.Core.Models;

/// <summary>
/// Role of a driver package: printer queue, scanner (WIA/TWAIN) or fax. Printer is the default.
/// </summary>
public enum DriverRole
{
    Printer = 0,
    Scanner = 1,
    Fax = 2
}

/// <summary>
/// Policy for an executable shipped with a driver package. The catalog server sends it as JSON; no
/// field of it is read on the client yet.
/// </summary>
public class DriverExecutablePolicyDto
{
}

/// <summary>
/// Model capabilities reported by the driver catalog for one driver.
/// </summary>
public class DbDriverCapabilities
{
    public bool? SupportsA3 { get; set; }
    public bool? SupportsColor { get; set; }
    public bool? SupportsDuplex { get; set; }
    public bool? SupportsFax { get; set; }
    public bool? SupportsWifi { get; set; }
    public bool? SupportsScanner { get; set; }
    public bool? SupportsManualFeed { get; set; }
    /// <summary>
    /// 0 Inkjet, 1 Laser, -1 other.
    /// </summary>
    public int PrinterMethod { get; set; }
}

/// <summary>
/// Capabilities carried by an app-side driver search result: the same fields as the catalog's.
/// </summary>
public class ModelCapabilities : DbDriverCapabilities
{
}

/// <summary>
/// One driver from the catalog server. A value type: callers hold it as DbDriverInfo?.
/// </summary>
public struct DbDriverInfo
{
    public DbDriverInfo()
    {
    }

    public int DriverId { get; set; }
    public string PrimaryModelName { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? InfDriverName { get; set; }
    public string? Version { get; set; }
    public string? Architecture { get; set; }
    public string MatchType { get; set; } = string.Empty;
    public bool IsCompatibility { get; set; }
    public string? CompatibleTargetModel { get; set; }
    public string? TargetInfFile { get; set; }
    public string? TargetInfPath { get; set; }
    public string? ArchiveSha256 { get; set; }
    public string? ScannerHardwareId { get; set; }
    public string? RegistryConfigs { get; set; }
    public List<DriverExecutablePolicyDto> ExecutablePolicies { get; set; } = new();
    public DriverRole DriverRole { get; set; }
    public DbDriverCapabilities? Capabilities { get; set; }
    public int? DirectProfileId { get; set; }
    public string? DirectProfileSource { get; set; }
    public string? ManufacturerFolder { get; set; }
    public bool CompatibilityMissing { get; set; }
    public string? ExpectedInfHash { get; set; }
}

/// <summary>
/// Answer of a driver catalog search. A value type: SearchDriverAsync returns it as
/// DbDriverSearchResult?, null when the server has nothing for the model.
/// </summary>
public struct DbDriverSearchResult
{
    public DbDriverSearchResult()
    {
    }

    public bool CompatibilityMissing { get; set; }
    public int? PrinterTypeId { get; set; }
    public string? PrinterTypeName { get; set; }
    public bool? SupportsEscl { get; set; }
    public List<DriverInstallProfile> DriverInstallProfiles { get; set; } = new();
    public DbDriverInfo? CompatibilityDriver { get; set; }
    public DbDriverInfo? ScannerDriver { get; set; }
    public DbDriverInfo? StandardDriver { get; set; }
    public DbDriverInfo? FaxDriver { get; set; }
    public bool DriverLookupFailed { get; set; }
    public string? DriverLookupFailureMessage { get; set; }
    public DbDriverCapabilities? Capabilities { get; set; }
}

/// <summary>
/// Driver to install for one paper size and colour mode combination.
/// </summary>
public class DriverInstallProfile
{
    public string PaperSize { get; set; } = string.Empty;
    public string ColorMode { get; set; } = string.Empty;
    public int? ReferenceModelId { get; set; }
    public string? ReferenceModelName { get; set; }
    public bool IsSupported { get; set; }
    public DriverSearchResult? Driver { get; set; }
}

/// <summary>
/// App-side driver chosen for installation.
/// </summary>
public class DriverSearchResult
{
    public int DriverId { get; set; }
    public string PrimaryModelName { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? InfDriverName { get; set; }
    public string? Version { get; set; }
    public string? Architecture { get; set; }
    public string MatchedModel { get; set; } = string.Empty;
    public string MatchType { get; set; } = string.Empty;
    public bool IsCompatibility { get; set; }
    public string? CompatibleTargetModel { get; set; }
    public string? TargetInfFile { get; set; }
    public string? TargetInfPath { get; set; }
    public string? RegistryConfigs { get; set; }
    public List<DriverExecutablePolicyDto> ExecutablePolicies { get; set; } = new();
    public int? DirectProfileId { get; set; }
    public string? DirectProfileSource { get; set; }
    public string? ManufacturerFolder { get; set; }
    public string? ExpectedInfHash { get; set; }
    public string? ArchiveSha256 { get; set; }
    public string? ScannerHardwareId { get; set; }
    public DriverRole DriverRole { get; set; }
    public ModelCapabilities? Capabilities { get; set; }
}
