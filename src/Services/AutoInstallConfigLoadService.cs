using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Reads the auto-install config and lets it through only when its auth record matches this
    /// PC's current printers and scanners.
    /// </summary>
    public class AutoInstallConfigLoadService : IAutoInstallConfigLoadService
    {
        private readonly JsonMatchCodeService _jsonMatchCodeService;
        private readonly IInstalledBackupConfigCollector _installedBackupConfigCollector;

        public AutoInstallConfigLoadService(JsonMatchCodeService jsonMatchCodeService, IInstalledBackupConfigCollector installedBackupConfigCollector)
        {
            _jsonMatchCodeService = jsonMatchCodeService;
            _installedBackupConfigCollector = installedBackupConfigCollector;
        }

        /// <summary>
        /// The config file of the program folder; none there is nothing to do (not Found).
        /// </summary>
        public Task<AutoInstallConfigLoadResult> LoadAsync(bool unattendedMode, string programFolder)
        {
            var path = Path.Combine(programFolder, SimpleAutoInstallConfig.FileName);
            return File.Exists(path)
                ? LoadFileAsync(path)
                : Task.FromResult(new AutoInstallConfigLoadResult());
        }

        /// <summary>
        /// A config file chosen by path, under the same auth check.
        /// </summary>
        public async Task<AutoInstallConfigLoadResult> LoadFileAsync(string configPath)
        {
            SimpleAutoInstallConfig config;
            try
            {
                config = SimpleAutoInstallConfig.FromJson(await File.ReadAllTextAsync(configPath));
            }
            catch (JsonException ex)
            {
                return new AutoInstallConfigLoadResult { Found = true, ErrorMessage = $"설정 파일 형식이 올바르지 않습니다: {ex.Message}" };
            }

            var validation = _jsonMatchCodeService.ValidateAuth(config.Auth!, await _installedBackupConfigCollector.CollectAsync());
            if (!validation.IsMatch)
            {
                return new AutoInstallConfigLoadResult { Found = true, Refused = true, ErrorMessage = $"자동 설치 인증 실패: {validation.MismatchReason}" };
            }

            return new AutoInstallConfigLoadResult { Found = true, Config = config };
        }
    }
}
