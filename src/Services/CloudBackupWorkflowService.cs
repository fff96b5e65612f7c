using System;
using System.Threading.Tasks;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    public class CloudBackupWorkflowService : ICloudBackupWorkflowService
    {
        private readonly PrinterBackupService _backupService;

        public CloudBackupWorkflowService(PrinterBackupService backupService)
        {
            _backupService = backupService;
        }

        /// <summary>
        /// The given backup when it is this PC name's in the selected site and department;
        /// otherwise the server's latest backup of that PC name there, else the given one.
        /// </summary>
        public async Task<PrinterBackupResponse> ResolveRestoreTargetBackupAsync(
            PrinterBackupResponse initialBackup,
            string finalPcName,
            int? selectedSiteId,
            int? selectedDepartmentId)
        {
            if (initialBackup != null
                && string.Equals(initialBackup.PcName, finalPcName, StringComparison.OrdinalIgnoreCase)
                && (selectedSiteId == null || initialBackup.SiteId == selectedSiteId)
                && (selectedDepartmentId == null || initialBackup.DepartmentId == selectedDepartmentId))
            {
                return initialBackup;
            }

            return await _backupService.FindBackupAsync(finalPcName, selectedSiteId, selectedDepartmentId) ?? initialBackup!;
        }

        /// <summary>
        /// A saved backup filed under another site or department than the chosen one; ids decide
        /// where both sides have them, names otherwise. No backup yet is no change.
        /// </summary>
        public bool IsBackupLocationChanged(PrinterBackupResponse initialBackup, int? siteId, int? deptId, string siteName, string deptName)
        {
            if (initialBackup == null)
            {
                return false;
            }

            bool Differs(int? savedId, int? chosenId, string? savedName, string chosenName) =>
                savedId.HasValue && chosenId.HasValue
                    ? savedId != chosenId
                    : !string.Equals(savedName?.Trim(), chosenName?.Trim(), StringComparison.OrdinalIgnoreCase);

            return Differs(initialBackup.SiteId, siteId, initialBackup.SiteName, siteName)
                || Differs(initialBackup.DepartmentId, deptId, initialBackup.DepartmentName, deptName);
        }

        public string BuildBackupLocationChangeMessage(PrinterBackupResponse initialBackup, string siteName, string deptName)
        {
            return $"이 PC의 백업은 '{initialBackup.SiteName} / {initialBackup.DepartmentName}'에 저장되어 있습니다.\n" +
                   $"선택한 '{siteName} / {deptName}'(으)로 위치를 변경하여 저장하시겠습니까?";
        }
    }
}
