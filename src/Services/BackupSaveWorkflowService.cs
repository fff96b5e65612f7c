/*
 * Gathers installed printer configuration through the collector and NAPS2 profile IPs through the
 * profile collector, then, after two content checks, sends them with the site and department to
 * PrinterBackupService. GetPreviewAsync produces the collected source alone, so a caller can show
 * it and pass it back to ExecuteAsync as preparedSource without collecting twice. Outcomes come
 * back as status codes with user-facing messages, not as exceptions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Saves this PC's network printers, scanners and NAPS2 profiles as its backup on the server,
    /// filed under the chosen site and department.
    /// </summary>
    public class BackupSaveWorkflowService : IBackupSaveWorkflowService
    {
        private readonly IInstalledBackupConfigCollector _collector;
        private readonly INaps2ProfileScannerCollector _naps2ProfileCollector;
        private readonly PrinterBackupService _backupService;

        public BackupSaveWorkflowService(
            IInstalledBackupConfigCollector collector,
            INaps2ProfileScannerCollector naps2ProfileCollector,
            PrinterBackupService backupService)
        {
            _collector = collector;
            _naps2ProfileCollector = naps2ProfileCollector;
            _backupService = backupService;
        }

        public async Task<BackupSourcePreviewResult> GetPreviewAsync(Action<BackupSaveProgress>? progressCallback = null)
        {
            // Collector progress is rewrapped by casting its Stage numerically, so both stage
            // enums must keep matching values.
            var collection = await _collector.CollectAsync(progress =>
                progressCallback?.Invoke(new BackupSaveProgress { Stage = (BackupSaveProgressStage)progress.Stage, Message = progress.Message }));
            // Profile IPs are sorted so the saved list has a stable order.
            return new BackupSourcePreviewResult
            {
                Collection = collection,
                Naps2ProfileIpAddresses = (await _naps2ProfileCollector.CollectProfileIpAddressesAsync()).Order().ToList()
            };
        }

        /// <summary>
        /// NoNetworkPrinters when the PC has none, NoBackupTargets when none of them has a queue or
        /// fax to restore (unless an empty backup is allowed); SaveFailed when the server refused.
        /// </summary>
        public async Task<BackupSaveWorkflowResult> ExecuteAsync(
            int? siteId,
            int? deptId,
            string siteName,
            string deptName,
            bool allowEmptyBackup = false,
            Action<BackupSaveProgress>? progressCallback = null,
            BackupSourcePreviewResult? preparedSource = null)
        {
            try
            {
                // A prepared source skips collection, and with it the collection progress reports.
                var source = preparedSource ?? await GetPreviewAsync(progressCallback);
                var printers = source.Collection.Printers;
                if (!allowEmptyBackup && printers.Count == 0)
                {
                    return new BackupSaveWorkflowResult { Status = BackupSaveWorkflowStatus.NoNetworkPrinters, Message = "백업할 네트워크 프린터가 없습니다." };
                }

                // A target is a printer with A4 black, A4 color or fax install enabled; a null A4
                // or Common counts as not enabled. Example: three printers with none of these
                // flags give NoBackupTargets, but once one qualifies, all three are saved.
                if (!allowEmptyBackup && !printers.Any(p => p.A4?.Black == true || p.A4?.Color == true || p.Common?.InstallFax == true))
                {
                    return new BackupSaveWorkflowResult { Status = BackupSaveWorkflowStatus.NoBackupTargets, Message = "백업할 대상이 없습니다." };
                }

                progressCallback?.Invoke(new BackupSaveProgress { Stage = BackupSaveProgressStage.SaveToServer, Message = "서버에 저장 중..." });
                var saved = await _backupService.SaveBackupAsync(new PrinterBackupResponse
                {
                    PcName = _backupService.PcName,
                    DeviceId = _backupService.DeviceId,
                    SiteId = siteId,
                    SiteName = siteName,
                    DepartmentId = deptId,
                    DepartmentName = deptName,
                    Printers = printers,
                    Snapshot = source.Collection.Snapshot,
                    Naps2ProfileIpAddresses = source.Naps2ProfileIpAddresses
                });
                // A null answer from the backup service means the server did not store the backup.
                return saved == null
                    ? new BackupSaveWorkflowResult { Status = BackupSaveWorkflowStatus.SaveFailed, Message = "서버에 백업을 저장하지 못했습니다." }
                    : new BackupSaveWorkflowResult { Status = BackupSaveWorkflowStatus.Success, Message = $"프린터 {printers.Count}대를 백업했습니다.", SavedBackup = saved };
            }
            catch (Exception ex)
            {
                // Any exception, whether from collection or from saving, becomes an Error result
                // carrying its message.
                return new BackupSaveWorkflowResult { Status = BackupSaveWorkflowStatus.Error, Message = $"백업 중 오류 발생: {ex.Message}" };
            }
        }
    }
}
