using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Models;

namespace SYDATRA.Services.Abstractions
{
    public interface IAutoInstallConfigLoadService
    {
        /// <summary>
        /// The program folder is passed in, so where the config is looked up depends on the caller.
        /// </summary>
        Task<AutoInstallConfigLoadResult> LoadAsync(bool unattendedMode, string programFolder);

        /// <summary>
        /// A config file picked by hand, under the same auth check.
        /// </summary>
        Task<AutoInstallConfigLoadResult> LoadFileAsync(string configPath);
    }

    public interface IAutoInstallConfigService
    {
        /// <summary>
        /// Returns a name that does not clash with any of the installed names given.
        /// </summary>
        string ResolveUniquePrinterName(string desiredName, IEnumerable<string> installedPrinterNames);
        void ApplyConfigToPrinterInfo(PrinterInfo printerInfo, SimplePrinterConfig config);
    }

    public interface IAutoInstallWorkflowService
    {
        /// <summary>
        /// The steps are passed in as callbacks, so this service only decides which one to run:
        /// spooler reset, unattended mode, semi-auto load or full auto install.
        /// </summary>
        Task<AutoInstallWorkflowResult> ExecuteAsync(
            bool isSpoolerFixMode,
            bool isUnattendedMode,
            string programFolder,
            Func<Task<bool>> resetSpoolerAsync,
            Func<Task> enterUnattendedModeAsync,
            Func<SimpleAutoInstallConfig, Task> loadSemiAutoInstallAsync,
            Func<SimpleAutoInstallConfig, Task> runFullAutoInstallAsync);
    }

    public interface IFullAutoInstallService
    {
        /// <summary>
        /// progressReporter takes a null percent for steps with no known progress;
        /// currentTargetReporter gets the current index and the total. installNaps2Requested
        /// marks the prepared printers that install a scanner for NAPS2.
        /// </summary>
        Task<FullAutoInstallResult> ExecuteAsync(
            List<SimplePrinterConfig> printerConfigs,
            Action<int?, string> progressReporter,
            Action<PrinterInfo, DbDriverSearchResult?, SimplePrinterConfig> applyPrinterConfiguration,
            Action<int, int> currentTargetReporter,
            Action<IReadOnlyList<PrinterInfo>>? preparedPrintersReporter = null,
            PrinterSearchTimingOptions? timingOptions = null,
            bool installNaps2Requested = false);
    }

    public interface IDirectPrinterInstallService
    {
        /// <summary>
        /// skipExistingPrinterDeletion lets a caller that already removed the old queue skip
        /// removing it again.
        /// </summary>
        Task ExecuteAsync(
            SimplePrinterConfig config,
            PrinterInfo printerInfo,
            bool skipExistingPrinterDeletion,
            string driverBaseUrl,
            DirectInstallCallbacks callbacks);
    }
}
