using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Helpers;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Installs one config directly, replacing the queues it installed before; the action that
    /// IPrinterInstallCoordinator.ExecuteDirectAsync runs, so it takes the install stages without
    /// their guard.
    /// </summary>
    public class DirectPrinterInstallService : IDirectPrinterInstallService
    {
        private readonly PrinterInstallCoordinator _installCoordinator;
        private readonly WindowsPrinterService _windowsPrinterService;
        private readonly PrinterRemovalService _removalService;

        public DirectPrinterInstallService(
            PrinterInstallCoordinator installCoordinator,
            WindowsPrinterService windowsPrinterService,
            PrinterRemovalService removalService)
        {
            _installCoordinator = installCoordinator;
            _windowsPrinterService = windowsPrinterService;
            _removalService = removalService;
        }

        /// <summary>
        /// Unless skipped, the queues named after the config ("SYDATRA_" + its name, alone or
        /// with the install's option suffixes) are removed first; then the printer is installed
        /// with the config's options (applied here to a printer whose drivers are known, else with
        /// its catalog lookup).
        /// </summary>
        public async Task ExecuteAsync(
            SimplePrinterConfig config,
            PrinterInfo printerInfo,
            bool skipExistingPrinterDeletion,
            string driverBaseUrl,
            DirectInstallCallbacks callbacks)
        {
            if (!skipExistingPrinterDeletion && !string.IsNullOrWhiteSpace(config.Name))
            {
                var queueBase = "SYDATRA_" + PrinterOptionHelper.RemoveSydatraQueuePrefix(config.Name);
                var existing = (await _windowsPrinterService.GetInstalledPrintersAsync() ?? new List<InstalledPrinterInfo>())
                    .Where(q => string.Equals(q.Name, queueBase, StringComparison.OrdinalIgnoreCase)
                        || (q.Name ?? string.Empty).StartsWith(queueBase + " ", StringComparison.OrdinalIgnoreCase));
                foreach (var queue in existing)
                {
                    callbacks.ProgressReporter(null, $"기존 프린터 삭제 중: {queue.Name}");
                    await _removalService.RemovePrinterAsync(queue, deleteDriver: false);
                }
            }

            printerInfo.AutoInstallConfig = config;
            if (printerInfo.StandardDriver != null || printerInfo.CompatibilityDriver != null)
            {
                callbacks.ApplyPrinterConfiguration(printerInfo, null, config);
            }

            var result = new InstallWorkflowResult();
            await _installCoordinator.RunStagesAsync(
                new List<PrinterInfo> { printerInfo },
                new InstallWorkflowCallbacks
                {
                    ProgressReporter = callbacks.ProgressReporter,
                    ApplyPrinterConfiguration = callbacks.ApplyPrinterConfiguration,
                    SkipConfiguredPrinterValidation = true
                },
                driverBaseUrl,
                result);
            callbacks.ResultReporter?.Invoke(result);
        }
    }
}
