using System;
using System.Threading.Tasks;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// The start-up step of auto-install: decides which of the given steps runs.
    /// </summary>
    public class AutoInstallWorkflowService : IAutoInstallWorkflowService
    {
        private readonly IAutoInstallConfigLoadService _configLoadService;

        public AutoInstallWorkflowService(IAutoInstallConfigLoadService configLoadService)
        {
            _configLoadService = configLoadService;
        }

        /// <summary>
        /// Spooler-fix mode only resets the spooler. Otherwise an unattended run enters its mode
        /// first; then the program folder's config, if any, is loaded: a semi-auto config fills the
        /// window, a full-auto one (or any config in an unattended run) installs at once. A missing
        /// or refused config installs nothing; an unattended run then ends with an error code.
        /// </summary>
        public async Task<AutoInstallWorkflowResult> ExecuteAsync(
            bool isSpoolerFixMode,
            bool isUnattendedMode,
            string programFolder,
            Func<Task<bool>> resetSpoolerAsync,
            Func<Task> enterUnattendedModeAsync,
            Func<SimpleAutoInstallConfig, Task> loadSemiAutoInstallAsync,
            Func<SimpleAutoInstallConfig, Task> runFullAutoInstallAsync)
        {
            if (isSpoolerFixMode)
            {
                var reset = await resetSpoolerAsync();
                return new AutoInstallWorkflowResult
                {
                    Action = AutoInstallWorkflowAction.SpoolerReset,
                    ErrorMessage = reset ? null : "스풀러를 초기화하지 못했습니다.",
                    ExitCode = reset ? UnattendedExitCode.Success : UnattendedExitCode.WindowsPrintSystemError
                };
            }

            if (isUnattendedMode)
            {
                await enterUnattendedModeAsync();
            }

            var load = await _configLoadService.LoadAsync(isUnattendedMode, programFolder);
            if (load.Config == null)
            {
                return new AutoInstallWorkflowResult
                {
                    ErrorMessage = load.Found ? load.ErrorMessage : isUnattendedMode ? "자동 설치 설정 파일이 없습니다." : null,
                    ExitCode = load.Found || isUnattendedMode ? UnattendedExitCode.ConfigurationOrAuthenticationError : UnattendedExitCode.Success
                };
            }

            if (load.Config.Mode == AutoInstallMode.SemiAuto && !isUnattendedMode)
            {
                await loadSemiAutoInstallAsync(load.Config);
                return new AutoInstallWorkflowResult { Action = AutoInstallWorkflowAction.SemiAuto };
            }

            await runFullAutoInstallAsync(load.Config);
            return new AutoInstallWorkflowResult { Action = AutoInstallWorkflowAction.FullAuto };
        }
    }
}
