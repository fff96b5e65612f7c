using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// The desktop folder "프린터 및 스캔" with its scan shortcut, the NAPS2 portable program in
    /// it, and NAPS2's eSCL scan profiles for the printers that scan.
    /// </summary>
    public class CreateShortcutWorkflowService : ICreateShortcutWorkflowService
    {
        private const string FolderName = "프린터 및 스캔";

        private readonly PowerShellService _powerShellService;
        private readonly HttpClient _httpClient;
        private readonly AuthenticationService _authService;
        private readonly WsdDiscoveryService _wsdDiscoveryService;
        private readonly string _folder;

        /// <summary>
        /// desktopPath is the user's desktop, as Naps2ProfileScannerCollector takes it.
        /// wsdDiscoveryService makes the eSCL probe for a printer that has no base URI yet.
        /// </summary>
        public CreateShortcutWorkflowService(PowerShellService powerShellService, HttpClient httpClient, AuthenticationService authService, WsdDiscoveryService wsdDiscoveryService, string desktopPath)
        {
            _powerShellService = powerShellService;
            _httpClient = httpClient;
            _authService = authService;
            _wsdDiscoveryService = wsdDiscoveryService;
            _folder = Path.Combine(desktopPath, FolderName);
        }

        private string Naps2Executable => Path.Combine(_folder, "Naps2", "NAPS2.Portable.exe");
        private string ProfilesPath => Path.Combine(_folder, "Naps2", "data", "profiles.xml");

        /// <summary>
        /// The folder and its 스캔.lnk to the NAPS2 program, made by WScript.Shell.
        /// </summary>
        public async Task<CreateShortcutWorkflowResult> ExecuteAsync(Action<int, string>? progressReporter = null)
        {
            progressReporter?.Invoke(0, "바로가기 폴더 생성 중...");
            var result = await _powerShellService.RunScriptAsync(
                $"New-Item -ItemType Directory -Path {PowerShellService.Quote(_folder)} -Force\n" +
                $"$shortcut = (New-Object -ComObject WScript.Shell).CreateShortcut({PowerShellService.Quote(Path.Combine(_folder, "스캔.lnk"))})\n" +
                $"$shortcut.TargetPath = {PowerShellService.Quote(Naps2Executable)}\n" +
                "$shortcut.Save()");
            progressReporter?.Invoke(100, result.Success ? "바로가기 생성 완료" : "바로가기 생성 실패");
            return result.Success
                ? Result(CreateShortcutWorkflowStatus.Success, $"바탕화면에 '{FolderName}' 폴더를 만들었습니다.")
                : Result(CreateShortcutWorkflowStatus.Error, $"바로가기를 만들지 못했습니다: {result.StandardError}");
        }

        /// <summary>
        /// NAPS2 portable from the server into the folder, then the shortcut. Unauthorized when
        /// the server refuses the package (not logged in).
        /// </summary>
        public async Task<CreateShortcutWorkflowResult> ExecuteNaps2ProgramInstallAsync(Action<int, string>? progressReporter = null)
        {
            try
            {
                progressReporter?.Invoke(0, "NAPS2 다운로드 중...");
                using var request = _authService.CreateRequest(HttpMethod.Get, "api/v2/Naps2/package");
                using var response = await _httpClient.SendAsync(request);
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    return Result(CreateShortcutWorkflowStatus.Unauthorized, "NAPS2를 받으려면 로그인이 필요합니다.");
                }

                if (!response.IsSuccessStatusCode)
                {
                    return Result(CreateShortcutWorkflowStatus.Error, $"NAPS2 다운로드 실패 ({(int)response.StatusCode})");
                }

                progressReporter?.Invoke(50, "NAPS2 설치 중...");
                using (var archive = new ZipArchive(await response.Content.ReadAsStreamAsync()))
                {
                    archive.ExtractToDirectory(Path.Combine(_folder, "Naps2"), overwriteFiles: true);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or IOException)
            {
                return Result(CreateShortcutWorkflowStatus.Error, $"NAPS2 설치 실패: {ex.Message}");
            }

            return await ExecuteAsync(progressReporter);
        }

        /// <summary>
        /// The program if missing; then, when preferredIpAddress names a profile's scanner, that
        /// profile becomes NAPS2's default.
        /// </summary>
        public async Task<CreateShortcutWorkflowResult> ExecuteNaps2InstallAsync(Action<int, string>? progressReporter = null, string? preferredIpAddress = null)
        {
            var program = await EnsureProgramAsync(progressReporter);
            if (program != null || string.IsNullOrWhiteSpace(preferredIpAddress) || !File.Exists(ProfilesPath))
            {
                return program ?? Result(CreateShortcutWorkflowStatus.Success, "NAPS2가 준비되었습니다.");
            }

            var document = XDocument.Load(ProfilesPath);
            foreach (var profile in document.Descendants("ScanProfile"))
            {
                profile.SetElementValue("IsDefault", Naps2ProfileScannerCollector.ExtractProfileIp(profile) == preferredIpAddress.Trim());
            }

            document.Save(ProfilesPath);
            return Result(CreateShortcutWorkflowStatus.Success, $"{preferredIpAddress} 스캐너를 기본 프로필로 설정했습니다.");
        }

        public Task<CreateShortcutWorkflowResult> ExecuteNaps2InstallForPrinterAsync(PrinterInfo printer, Action<int, string>? progressReporter = null)
        {
            return ExecuteNaps2InstallForPrintersAsync(new[] { printer }, progressReporter);
        }

        /// <summary>
        /// The program if missing, then one eSCL profile per printer that scans, replacing the
        /// profile of the same scanner address and keeping the others; a printer without eSCL is
        /// counted as a failure with its reason. A printer that supports eSCL but was not scanned
        /// (added by hand or from a config) gets its base URI from the eSCL probe first.
        /// </summary>
        public async Task<CreateShortcutWorkflowResult> ExecuteNaps2InstallForPrintersAsync(IEnumerable<PrinterInfo> printers, Action<int, string>? progressReporter = null)
        {
            var targets = printers.ToList();
            var program = await EnsureProgramAsync(progressReporter);
            if (program != null)
            {
                return program;
            }

            var result = Result(CreateShortcutWorkflowStatus.Success, string.Empty);
            result.TargetPrinterCount = targets.Count;
            Directory.CreateDirectory(Path.GetDirectoryName(ProfilesPath)!);
            var document = File.Exists(ProfilesPath) ? XDocument.Load(ProfilesPath) : new XDocument(new XElement("ArrayOfScanProfile"));
            foreach (var printer in targets)
            {
                if (printer.SupportsEscl && string.IsNullOrWhiteSpace(printer.EsclBaseUri))
                {
                    var probed = await _wsdDiscoveryService.GetMetadataAsync(printer.IP, false, printer.Manufacturer, printer.Model);
                    printer.EsclBaseUri = probed.SupportsEscl ? probed.EsclBaseUri : null;
                }

                if (!printer.SupportsEscl || string.IsNullOrWhiteSpace(printer.EsclBaseUri))
                {
                    result.FailureCount++;
                    result.Details.Add($"{printer.IP} {printer.Model}: eSCL 스캔을 지원하지 않는 장치입니다.");
                    continue;
                }

                document.Root!.Elements("ScanProfile").Where(p => Naps2ProfileScannerCollector.ExtractProfileIp(p) == printer.IP).Remove();
                document.Root.Add(new XElement("ScanProfile",
                    new XElement("DisplayName", $"(스캐너) {printer.Model} ({printer.IP})"),
                    new XElement("Device",
                        new XElement("ID", $"escl-ip:{printer.IP}"),
                        new XElement("Name", printer.Model),
                        new XElement("ConnectionUri", printer.EsclBaseUri)),
                    new XElement("DriverName", "escl"),
                    new XElement("IsDefault", false)));
                result.SuccessCount++;
                result.Details.Add($"{printer.IP} {printer.Model}: 스캔 프로필 등록");
            }

            document.Save(ProfilesPath);
            result.Status = result.SuccessCount > 0 || result.FailureCount == 0 ? CreateShortcutWorkflowStatus.Success : CreateShortcutWorkflowStatus.Error;
            result.Message = $"스캔 프로필 등록: 성공 {result.SuccessCount}대, 실패 {result.FailureCount}대";
            progressReporter?.Invoke(100, result.Message);
            return result;
        }

        /// <summary>Null when the program is there (or was installed now); the failed result otherwise.</summary>
        private async Task<CreateShortcutWorkflowResult?> EnsureProgramAsync(Action<int, string>? progressReporter)
        {
            if (File.Exists(Naps2Executable))
            {
                return null;
            }

            var install = await ExecuteNaps2ProgramInstallAsync(progressReporter);
            return install.Status == CreateShortcutWorkflowStatus.Success ? null : install;
        }

        private static CreateShortcutWorkflowResult Result(CreateShortcutWorkflowStatus status, string message) => new() { Status = status, Message = message };
    }
}
