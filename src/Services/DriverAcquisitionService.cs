/*
 * DownloadAndExtractDriverAsync picks the driver for a printer, builds its URL and hands out one
 * cached task per URL, so callers asking for the same package within a session await the same
 * download. DownloadAsync fetches the archive, checks its SHA-256 when one is given, and unzips it
 * under the session folder. BeginDriverFileSession starts a fresh folder and an empty cache,
 * CleanupDriverFileSessionAsync deletes the folder and resets both, and a download request made
 * without a session starts one itself.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Downloads driver packages from the driver server (base URL / manufacturer folder / file
    /// name) and extracts them into a folder of the current driver-file session; a package used by
    /// several queues is fetched once per session.
    /// </summary>
    public class DriverAcquisitionService : IDriverAcquisitionService
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Keys are full URLs compared case-insensitively; values are tasks, so failed results are
        /// cached too and are not retried until the next session.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<DriverDownloadResult>> _sessionPackages = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null between cleanup and the next session; DownloadAsync relies on it being set.
        /// </summary>
        private string? _sessionFolder;

        public DriverAcquisitionService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public void BeginDriverFileSession()
        {
            _sessionPackages.Clear();
            // A new GUID-named folder per session keeps each session's files apart.
            _sessionFolder = Path.Combine(Path.GetTempPath(), "SYDATRA_Drivers", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_sessionFolder);
        }

        public Task CleanupDriverFileSessionAsync()
        {
            if (_sessionFolder != null && Directory.Exists(_sessionFolder))
            {
                Directory.Delete(_sessionFolder, recursive: true);
            }

            _sessionFolder = null;
            _sessionPackages.Clear();
            return Task.CompletedTask;
        }

        public Task<DriverDownloadResult> DownloadAndExtractDriverAsync(
            string baseUrl,
            PrinterInfo printer,
            bool useCompatibility = false,
            bool isScanner = false,
            Action<int?, string>? progressReporter = null,
            DriverSearchResult? driverOverride = null)
        {
            // An override wins; otherwise scanners use ScannerDriver, compatibility mode uses only
            // CompatibilityDriver, and the default uses StandardDriver falling back to
            // CompatibilityDriver.
            var driver = driverOverride
                ?? (isScanner ? printer.ScannerDriver
                    : useCompatibility ? printer.CompatibilityDriver
                    : printer.StandardDriver ?? printer.CompatibilityDriver);
            // Missing driver info returns an error result without starting a session or touching
            // the cache.
            if (driver == null || string.IsNullOrWhiteSpace(driver.FileName))
            {
                return Task.FromResult(new DriverDownloadResult { ErrorMessage = $"{printer.Model}: 설치할 드라이버 정보가 없습니다." });
            }

            if (_sessionFolder == null)
            {
                BeginDriverFileSession();
            }

            var folder = string.IsNullOrWhiteSpace(driver.ManufacturerFolder) ? printer.Manufacturer : driver.ManufacturerFolder;
            // Both path parts are escaped and a trailing slash on the base is removed; for
            // example, base .../drivers/ with folder Maker A and file pkg.zip gives
            // .../drivers/Maker%20A/pkg.zip.
            var url = $"{baseUrl.TrimEnd('/')}/{Uri.EscapeDataString(folder)}/{Uri.EscapeDataString(driver.FileName)}";
            // Only the progress reporter of the first caller for a URL is used; later callers
            // share its task.
            return _sessionPackages.GetOrAdd(url, _ => DownloadAsync(url, driver, progressReporter));
        }

        private async Task<DriverDownloadResult> DownloadAsync(string url, DriverSearchResult driver, Action<int?, string>? progressReporter)
        {
            try
            {
                // A null percentage signals progress without a known amount.
                progressReporter?.Invoke(null, $"드라이버 다운로드 중: {driver.FileName}");
                using var response = await _httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    return new DriverDownloadResult { ErrorMessage = $"드라이버 다운로드 실패 ({(int)response.StatusCode}): {driver.FileName}" };
                }

                var package = await response.Content.ReadAsByteArrayAsync();
                // Checked only when the driver record carries a hash; the hex text is compared
                // trimmed and case-insensitively, since ToHexString yields uppercase.
                if (!string.IsNullOrWhiteSpace(driver.ArchiveSha256)
                    && !string.Equals(Convert.ToHexString(SHA256.HashData(package)), driver.ArchiveSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return new DriverDownloadResult { ErrorMessage = $"드라이버 파일 검증 실패 (SHA-256 불일치): {driver.FileName}" };
                }

                // The extraction folder is named after the package file without its extension.
                var extractFolder = Path.Combine(_sessionFolder!, Path.GetFileNameWithoutExtension(driver.FileName));
                progressReporter?.Invoke(null, $"드라이버 압축 해제 중: {driver.FileName}");
                using (var archive = new ZipArchive(new MemoryStream(package)))
                {
                    // Extracting from memory means the archive itself is never written to disk.
                    archive.ExtractToDirectory(extractFolder, overwriteFiles: true);
                }

                return new DriverDownloadResult { Success = true, ExtractFolder = extractFolder };
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or IOException)
            {
                // Covers HTTP failures, the client timeout, a package that is not a valid zip, and
                // file errors; any other exception faults the cached task.
                return new DriverDownloadResult { ErrorMessage = $"드라이버 다운로드 실패: {driver.FileName} ({ex.Message})" };
            }
        }
    }
}
