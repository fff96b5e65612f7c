/*
 * Applies capability data and user choices to a PrinterInfo. The driver-database result is written
 * first: flags, capabilities, mapped drivers and then defaults. A saved SimplePrinterConfig is
 * layered on top, with each paper-size option restored only when the printer supports it.
 * Default-printer state comes either from the restored config or, when there is no config, from
 * whether capability data exists and no other default is set. ApplyDefaultOption and
 * NormalizeRestoredDefaultPrinterState handle default choices during the restore. MapToCoreModel
 * converts database driver entries into the core DriverSearchResult model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services;

public class PrinterConfigurationService : IPrinterConfigurationService
{
    /// <summary>
    /// Database driver data is applied first and the saved config second, so restored user choices
    /// override the defaults that ApplyDefaultPrinterSettings sets. When no config is given and no
    /// other printer is the default (isAnyDefaultExist), the printer is marked as the default
    /// printer, but only if some capability data (a database result or an earlier IPP query)
    /// exists.
    /// </summary>
    public void ApplyPrinterConfiguration(PrinterInfo printer, DbDriverSearchResult? dbResult, SimplePrinterConfig? config, bool isAnyDefaultExist)
    {
        // A null printer makes the whole call a no-op.
        if (printer == null)
        {
            return;
        }

        // Unlike the enrichment path, a result whose DriverLookupFailed is true is still applied
        // here. It records the failure flag and message.
        if (dbResult.HasValue)
        {
            var driverInfos = dbResult.Value;

            printer.SupportCheckCompleted = true;
            printer.DriverLookupFailed = driverInfos.DriverLookupFailed;
            printer.DriverLookupFailureMessage = driverInfos.DriverLookupFailureMessage;
            printer.PrinterTypeId = driverInfos.PrinterTypeId;
            printer.PrinterTypeName = driverInfos.PrinterTypeName;
            printer.ApplyServerSupportsEsclHint(driverInfos.SupportsEscl);

            var repPrinter = driverInfos.StandardDriver ?? driverInfos.CompatibilityDriver;
            // Capabilities come from the first available source: standard driver, then
            // compatibility driver, then scanner driver, then fax driver. If none has them, the
            // printer keeps its existing capability values.
            var caps = repPrinter?.Capabilities ?? driverInfos.ScannerDriver?.Capabilities ?? driverInfos.FaxDriver?.Capabilities;
            if (caps != null)
            {
                printer.SupportsColor = caps.SupportsColor ?? false;
                printer.SupportsDuplex = caps.SupportsDuplex ?? false;
                printer.SupportsA3 = caps.SupportsA3 ?? false;
                printer.PrinterMethod = caps.PrinterMethod;
                printer.SupportsManualFeed = caps.SupportsManualFeed ?? false;
                printer.SupportsFax = caps.SupportsFax ?? false;
                printer.SupportsScanner = caps.SupportsScanner ?? false;
            }

            // A database result counts as queried even though no IPP call runs here.
            printer.IppQueried = true;
            printer.StandardDriver = MapToCoreModel(driverInfos.StandardDriver);
            printer.CompatibilityDriver = MapToCoreModel(driverInfos.CompatibilityDriver);
            printer.ScannerDriver = driverInfos.ScannerDriver.HasValue ? MapToCoreModel(driverInfos.ScannerDriver) : null;
            printer.FaxDriver = driverInfos.FaxDriver.HasValue ? MapToCoreModel(driverInfos.FaxDriver) : null;
            // Reading CanInstallFax only after FaxDriver is assigned replaces the
            // capability-derived SupportsFax written above.
            printer.SupportsFax = printer.CanInstallFax;
            // A null profile list becomes an empty list, so later code can enumerate it without a
            // null check.
            printer.DriverInstallProfiles = driverInfos.DriverInstallProfiles ?? new System.Collections.Generic.List<AlroDor.Core.Models.DriverInstallProfile>();
            printer.CompatibleTargetModel = driverInfos.CompatibilityDriver?.CompatibleTargetModel;

            if (printer.IsScannerInstallBlockedByType)
            {
                printer.InstallScanner = false;
                printer.InstallNaps2 = false;
                printer.Naps2Profile = false;
            }

            // Defaults run last in this block, after capabilities and drivers are set, and before
            // any saved config overrides them.
            printer.ApplyDefaultPrinterSettings();
        }

        if (config != null)
        {
            printer.BackupId = config.SourceBackupId;
            printer.BackupTargetId = config.BackupTargetId;
            printer.DeviceGroupKey = config.DeviceGroupKey;

            if (config.Common != null)
            {
                // An empty saved name keeps the current PrinterName. Otherwise the name is stored
                // without its queue prefix.
                if (!string.IsNullOrEmpty(config.Name))
                {
                    printer.PrinterName = SYDATRA.Helpers.PrinterOptionHelper.RemoveSydatraQueuePrefix(config.Name);
                }

                printer.IncludeIpInName = config.Common.IncludeIpInName;
                printer.EnableBidirectionalPort = config.Common.EnableBidirectionalPort;
                if (!string.IsNullOrEmpty(config.Common.PortName))
                {
                    printer.PortName = config.Common.PortName;
                }
                printer.InstallScanner = config.Common.InstallScanner;
                printer.InstallFax = config.Common.InstallFax;
                printer.MonitoringProgramInstallRequested = !config.Common.DisableMonitoringProgram;
                // A scanner profile is kept only when the scanner is installed. A missing
                // Naps2Profile value falls back to InstallScanner. For example, InstallScanner
                // true with Naps2Profile null gives true.
                printer.Naps2Profile = printer.InstallScanner
                    ? (config.Common.Naps2Profile ?? config.Common.InstallScanner)
                    : false;
                // Whenever common settings are restored, InstallNaps2 is always reset to false.
                printer.InstallNaps2 = false;
            }

            if (config.A4 != null)
            {
                // Only options the printer supports are restored. For a config saved from a colour
                // duplex printer restored onto a mono simplex one, only the mono simplex choices
                // are taken, and the other fields keep their earlier values.
                printer.A4Options.InstallMono = config.A4.Black;
                printer.A4Options.MonoSimplex = config.A4.BlackSimplex;
                if (printer.SupportsColor)
                {
                    printer.A4Options.InstallColor = config.A4.Color;
                    printer.A4Options.ColorSimplex = config.A4.ColorSimplex;
                }
                if (printer.SupportsDuplex)
                {
                    printer.A4Options.MonoDuplex = config.A4.BlackDuplex;
                    if (printer.SupportsColor)
                    {
                        printer.A4Options.ColorDuplex = config.A4.ColorDuplex;
                    }
                }
                if (printer.SupportsManualFeed)
                {
                    printer.A4Options.MonoRearTray = config.A4.BlackRearTray;
                    if (printer.SupportsColor)
                    {
                        printer.A4Options.ColorRearTray = config.A4.ColorRearTray;
                    }
                }

                // The mono default is always restored. The colour default is restored only on
                // colour printers.
                ApplyDefaultOption(printer.A4Options, false, config.A4.BlackIsDefault, config.A4.BlackDefault);
                if (printer.SupportsColor)
                {
                    ApplyDefaultOption(printer.A4Options, true, config.A4.ColorIsDefault, config.A4.ColorDefault);
                    printer.A4Options.ColorHighQuality = config.A4.ColorHighQuality;
                    printer.A4Options.UseColorCompatibility = config.A4.ColorUseCompatibility;
                }

                // Edge orientation and mono compatibility are restored whatever the capabilities
                // are.
                printer.A4Options.IsLongEdge = config.A4.IsLongEdge;
                printer.A4Options.UseMonoCompatibility = config.A4.UseCompatibility;
            }

            if (config.A3 != null)
            {
                printer.A3Options.InstallMono = config.A3.Black;
                printer.A3Options.MonoSimplex = config.A3.BlackSimplex;
                if (printer.SupportsColor)
                {
                    printer.A3Options.InstallColor = config.A3.Color;
                    printer.A3Options.ColorSimplex = config.A3.ColorSimplex;
                }
                if (printer.SupportsDuplex)
                {
                    printer.A3Options.MonoDuplex = config.A3.BlackDuplex;
                    if (printer.SupportsColor)
                    {
                        printer.A3Options.ColorDuplex = config.A3.ColorDuplex;
                    }
                }
                if (printer.SupportsManualFeed)
                {
                    printer.A3Options.MonoRearTray = config.A3.BlackRearTray;
                    if (printer.SupportsColor)
                    {
                        printer.A3Options.ColorRearTray = config.A3.ColorRearTray;
                    }
                }

                ApplyDefaultOption(printer.A3Options, false, config.A3.BlackIsDefault, config.A3.BlackDefault);
                if (printer.SupportsColor)
                {
                    ApplyDefaultOption(printer.A3Options, true, config.A3.ColorIsDefault, config.A3.ColorDefault);
                    printer.A3Options.ColorHighQuality = config.A3.ColorHighQuality;
                    printer.A3Options.UseColorCompatibility = config.A3.ColorUseCompatibility;
                }

                printer.A3Options.IsLongEdge = config.A3.IsLongEdge;
                printer.A3Options.UseMonoCompatibility = config.A3.UseCompatibility;

                // Any A3 install choice in the config forces the A3 options to show, whatever
                // SupportsA3 is.
                if (config.A3.Black || config.A3.Color)
                {
                    printer.ForceShowA3Options = true;
                }
            }

            // This must follow the paper-size restore, because it reads the default flags that
            // restore just set.
            NormalizeRestoredDefaultPrinterState(printer, config);

            // This runs again after the restore, because the config can turn scanner installs back
            // on.
            if (printer.IsScannerInstallBlockedByType)
            {
                printer.InstallScanner = false;
                printer.InstallNaps2 = false;
                printer.Naps2Profile = false;
            }
        }
        else
        {
            // With no config, a printer becomes the default only when capability data exists and
            // no other printer is already the default.
            if ((dbResult.HasValue || printer.IppQueried) && !isAnyDefaultExist)
            {
                printer.IsDefaultPrinter = true;
            }
        }
    }

    private static void ApplyDefaultOption(
        PaperSizeOptions options,
        bool isColor,
        bool isDefault,
        string defaultValue)
    {
        // When an option is not the default, its choice is cleared to None.
        if (!isDefault)
        {
            if (isColor)
            {
                options.ColorDefault = DefaultOption.None;
            }
            else
            {
                options.MonoDefault = DefaultOption.None;
            }

            return;
        }

        // The parse is case-sensitive. A null or unknown string falls back to Simplex, and a
        // parsed None also becomes Simplex, so an option marked as default always gets a real
        // choice.
        var resolved = Enum.TryParse<DefaultOption>(defaultValue, out var parsed)
            ? parsed
            : DefaultOption.Simplex;
        resolved = resolved == DefaultOption.None ? DefaultOption.Simplex : resolved;

        if (isColor)
        {
            options.ColorDefault = resolved;
        }
        else
        {
            options.MonoDefault = resolved;
        }
    }

    private static void NormalizeRestoredDefaultPrinterState(PrinterInfo printer, SimplePrinterConfig config)
    {
        // Any of the five default flags in the saved config means the source printer was a default
        // printer.
        var sourceDefaultPrinter = config.Common?.IsDefault == true
            || config.A4?.BlackIsDefault == true
            || config.A4?.ColorIsDefault == true
            || config.A3?.BlackIsDefault == true
            || config.A3?.ColorIsDefault == true;

        if (!sourceDefaultPrinter)
        {
            // If the source was not a default, any default flag set earlier, for example by
            // database defaults, is cleared.
            printer.IsDefaultPrinter = false;
            return;
        }

        var hasRestoredSizeDefault = printer.A4Options.MonoIsDefault
            || printer.A4Options.ColorIsDefault
            || printer.A3Options.MonoIsDefault
            || printer.A3Options.ColorIsDefault;

        // The printer-wide flag is set only when no paper-size default was restored. Example:
        // Common.IsDefault is true and all size flags are false, so IsDefaultPrinter becomes true.
        if (!printer.IsDefaultPrinter && !hasRestoredSizeDefault)
        {
            printer.IsDefaultPrinter = true;
        }
    }

    private AlroDor.Core.Models.DriverSearchResult? MapToCoreModel(DbDriverInfo? info)
    {
        // A null entry maps to null. Otherwise the fields are transferred one by one.
        if (info == null) return null;
        return new AlroDor.Core.Models.DriverSearchResult
        {
            DriverId = info.Value.DriverId,
            DirectProfileId = info.Value.DirectProfileId,
            DirectProfileSource = info.Value.DirectProfileSource,
            PrimaryModelName = info.Value.PrimaryModelName,
            DisplayName = info.Value.DisplayName,
            FileName = info.Value.FileName,
            ManufacturerFolder = info.Value.ManufacturerFolder,
            InfDriverName = info.Value.InfDriverName,
            Version = info.Value.Version,
            Architecture = info.Value.Architecture,
            MatchType = info.Value.MatchType,
            IsCompatibility = info.Value.IsCompatibility,
            CompatibleTargetModel = info.Value.CompatibleTargetModel,
            TargetInfFile = info.Value.TargetInfFile,
            TargetInfPath = info.Value.TargetInfPath,
            ExpectedInfHash = info.Value.ExpectedInfHash,
            ArchiveSha256 = info.Value.ArchiveSha256,
            ScannerHardwareId = info.Value.ScannerHardwareId,
            RegistryConfigs = info.Value.RegistryConfigs,
            ExecutablePolicies = info.Value.ExecutablePolicies ?? new List<AlroDor.Core.Models.DriverExecutablePolicyDto>(),
            DriverRole = info.Value.DriverRole,
            Capabilities = info.Value.Capabilities == null ? null : new AlroDor.Core.Models.ModelCapabilities
            {
                SupportsA3 = info.Value.Capabilities.SupportsA3,
                SupportsColor = info.Value.Capabilities.SupportsColor,
                SupportsDuplex = info.Value.Capabilities.SupportsDuplex,
                SupportsManualFeed = info.Value.Capabilities.SupportsManualFeed,
                SupportsFax = info.Value.Capabilities.SupportsFax,
                SupportsScanner = info.Value.Capabilities.SupportsScanner,
                SupportsWifi = info.Value.Capabilities.SupportsWifi,
                PrinterMethod = info.Value.Capabilities.PrinterMethod
            }
        };
    }

}
