/*
 * Interfaces for printer backups: previewing the backup source, saving it under a site and
 * department, resolving and comparing cloud backup locations, exporting a config and collecting
 * installed configs. GetPreviewAsync returns a BackupSourcePreviewResult. Both the save and export
 * ExecuteAsync methods accept that same type as an optional preparedSource.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Models;

namespace SYDATRA.Services.Abstractions
{
    public interface IBackupSaveWorkflowService
    {
        Task<BackupSourcePreviewResult> GetPreviewAsync(Action<BackupSaveProgress>? progressCallback = null);

        /// <summary>
        /// The site and department come both as nullable ids and as names. An empty backup is
        /// refused unless allowEmptyBackup is true, which defaults to false.
        /// </summary>
        Task<BackupSaveWorkflowResult> ExecuteAsync(
            int? siteId,
            int? deptId,
            string siteName,
            string deptName,
            bool allowEmptyBackup = false,
            Action<BackupSaveProgress>? progressCallback = null,
            BackupSourcePreviewResult? preparedSource = null);
    }

    public interface ICloudBackupWorkflowService
    {
        /// <summary>
        /// Takes the first backup, the final PC name and the chosen site and department ids, and
        /// returns the backup to restore from.
        /// </summary>
        Task<PrinterBackupResponse> ResolveRestoreTargetBackupAsync(
            PrinterBackupResponse initialBackup,
            string finalPcName,
            int? selectedSiteId,
            int? selectedDepartmentId);

        /// <summary>
        /// Compares the first backup's location with a site and department, given as nullable ids
        /// and as names.
        /// </summary>
        bool IsBackupLocationChanged(
            PrinterBackupResponse initialBackup,
            int? siteId,
            int? deptId,
            string siteName,
            string deptName);

        string BuildBackupLocationChangeMessage(PrinterBackupResponse initialBackup, string siteName, string deptName);
    }

    public interface IExportConfigWorkflowService
    {
        Task<ExportConfigWorkflowResult> ExecuteAsync(
            IEnumerable<PrinterInfo> selectedPrinters,
            string outputPath,
            BackupSourcePreviewResult? preparedSource = null);
    }

    public interface IInstalledBackupConfigCollector
    {
        /// <summary>
        /// Progress goes to an optional callback as InstalledBackupCollectionProgress values.
        /// </summary>
        Task<InstalledBackupCollectionResult> CollectAsync(Action<InstalledBackupCollectionProgress>? progressCallback = null);
    }
}
