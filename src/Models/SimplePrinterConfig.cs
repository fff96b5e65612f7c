using System;
using System.Collections.Generic;

namespace SYDATRA.Models
{
    /// <summary>
    /// A printer's install settings as saved in backups and auto-install configs.
    /// </summary>
    public class SimplePrinterConfig
    {
        public string? Ip { get; set; }
        public string? Name { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        /// <summary>Port name of configs saved before Common held it.</summary>
        public string? LegacyPortName { get; set; }
        public string? SourceBackupId { get; set; }
        public string? BackupTargetId { get; set; }
        public string? DeviceGroupKey { get; set; }
        public SimplePrinterCommonConfig? Common { get; set; }
        public SimplePaperConfig? A4 { get; set; }
        public SimplePaperConfig? A3 { get; set; }

        /// <summary>A copy that shares the common and paper settings.</summary>
        public SimplePrinterConfig Clone() => (SimplePrinterConfig)MemberwiseClone();
    }

    /// <summary>
    /// Settings that apply to all queues of a printer.
    /// </summary>
    public class SimplePrinterCommonConfig
    {
        public string? PortName { get; set; }
        public bool IncludeIpInName { get; set; }
        public bool EnableBidirectionalPort { get; set; }
        public bool IsDefault { get; set; }
        public bool InstallScanner { get; set; }
        public bool InstallFax { get; set; }
        public bool? Naps2Profile { get; set; }
        public bool DisableMonitoringProgram { get; set; }
    }

    /// <summary>
    /// Queues and options for one paper size; defaults are DefaultOption names.
    /// </summary>
    public class SimplePaperConfig
    {
        public bool Black { get; set; }
        public bool BlackSimplex { get; set; }
        public bool BlackDuplex { get; set; }
        public bool BlackRearTray { get; set; }
        public bool BlackIsDefault { get; set; }
        public string? BlackDefault { get; set; }
        public bool UseCompatibility { get; set; }
        public bool Color { get; set; }
        public bool ColorSimplex { get; set; }
        public bool ColorDuplex { get; set; }
        public bool ColorRearTray { get; set; }
        public bool ColorHighQuality { get; set; }
        public bool ColorIsDefault { get; set; }
        public string? ColorDefault { get; set; }
        public bool ColorUseCompatibility { get; set; }
        public bool IsLongEdge { get; set; }
    }

    /// <summary>
    /// Fingerprints of this PC's installed printers and scanners, kept with an auto-install
    /// config so it only runs on the same setup.
    /// </summary>
    public class AutoInstallAuthInfo
    {
        public DateTime CreatedAtUtc { get; set; }
        public string? DirectInstallDomain { get; set; }
        public string? LoginUserId { get; set; }
        public string? DeviceId { get; set; }
        public string? PrinterFingerprint { get; set; }
        public string? ScannerFingerprint { get; set; }
        public string? CombinedFingerprint { get; set; }
    }

    /// <summary>
    /// The printers and scanners collected from this PC for a backup.
    /// </summary>
    public class InstalledBackupCollectionResult
    {
        public List<SimplePrinterConfig> Printers { get; set; } = new();
        public PrinterBackupSnapshot? Snapshot { get; set; }
    }

    public class PrinterBackupSnapshot
    {
        public string? DeviceId { get; set; }
        public List<PrinterBackupSnapshotScanner> Scanners { get; set; } = new();
    }

    public class PrinterBackupSnapshotScanner
    {
        public string? Name { get; set; }
        public string? DeviceInstanceId { get; set; }
        public string? PortHint { get; set; }
    }

    /// <summary>
    /// A queue about to be deleted, as shown to the user.
    /// </summary>
    public class InstalledDeviceDeletionMetadata
    {
        public InstalledDeviceDeletionType DeviceType { get; set; }
        public string? Name { get; set; }
        public string? PortName { get; set; }
        public string? DriverName { get; set; }
        public string? Comment { get; set; }
    }

    /// <summary>
    /// A print queue installed on this PC.
    /// </summary>
    public class InstalledPrinterInfo
    {
        public string? Name { get; set; }
        public string? PortName { get; set; }
        public string? DriverName { get; set; }
        public string? Comment { get; set; }
        /// <summary>The address of the queue's TCP/IP port; empty for local ports.</summary>
        public string? HostAddress { get; set; }
        public bool IsDefault { get; set; }
        public bool IsShared { get; set; }
        /// <summary>Token from LegacyFaxApprovalTokenService for deleting a legacy fax queue.</summary>
        public string? LegacyApprovalToken { get; set; }
    }

    /// <summary>
    /// Proof that SYDATRA installed a queue; PayloadSha256 covers the other fields.
    /// </summary>
    public class ManagedQueueReceipt
    {
        public string? QueueInstanceId { get; set; }
        public string? State { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public string? PayloadSha256 { get; set; }
    }

    public class ManualAddPrinterWorkflowResult
    {
        public ManualAddPrinterWorkflowStatus Status { get; set; }
        public AlroDor.Core.Models.PrinterInfo? PrinterInfo { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
