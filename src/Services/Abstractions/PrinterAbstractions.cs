/*
 * Interfaces for actions on the printer list and on installed printers: creating shortcuts and
 * NAPS2 installs, duplicating a printer, loading, converting and deleting installed printers, and
 * editing a row's options.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using AlroDor.Core.Models;
using SYDATRA.Models;

namespace SYDATRA.Services.Abstractions
{
    public interface ICreateShortcutWorkflowService
    {
        /// <summary>
        /// Progress is an int with a message here, whereas the install services report a nullable
        /// percent.
        /// </summary>
        Task<CreateShortcutWorkflowResult> ExecuteAsync(Action<int, string>? progressReporter = null);

        /// <summary>
        /// preferredIpAddress is optional. The two variants below take one PrinterInfo or several
        /// instead of an address.
        /// </summary>
        Task<CreateShortcutWorkflowResult> ExecuteNaps2InstallAsync(
            Action<int, string>? progressReporter = null,
            string? preferredIpAddress = null);

        Task<CreateShortcutWorkflowResult> ExecuteNaps2ProgramInstallAsync(Action<int, string>? progressReporter = null);

        Task<CreateShortcutWorkflowResult> ExecuteNaps2InstallForPrinterAsync(
            PrinterInfo printer,
            Action<int, string>? progressReporter = null);

        Task<CreateShortcutWorkflowResult> ExecuteNaps2InstallForPrintersAsync(
            IEnumerable<PrinterInfo> printers,
            Action<int, string>? progressReporter = null);
    }

    public interface IDuplicatePrinterWorkflowService
    {
        /// <summary>
        /// Takes the source printer together with the existing rows and returns a result rather
        /// than changing the list.
        /// </summary>
        DuplicatePrinterWorkflowResult Execute(PrinterInfo sourcePrinter, IEnumerable<PrinterInfo> existingPrinters);
    }

    public interface IInstalledPrinterWorkflowService
    {
        Task<IReadOnlyList<PrinterInfo>> LoadInstalledPrintersAsync();
        IReadOnlyList<PrinterInfo> ConvertToPrinterInfos(IEnumerable<InstalledPrinterInfo> installedPrinters);
        /// <summary>
        /// Builds InstalledPrinterInfo delete targets from selected rows, the opposite direction
        /// from ConvertToPrinterInfos.
        /// </summary>
        List<InstalledPrinterInfo> CreateDeleteTargets(IEnumerable<PrinterInfo> selectedRows);

        /// <summary>
        /// deleteDriver says whether drivers are removed too. One bool is returned for the whole
        /// selection.
        /// </summary>
        Task<bool> DeleteInstalledPrintersAsync(
            IEnumerable<PrinterInfo> selectedRows,
            bool deleteDriver,
            Action<int, string>? progressCallback = null);
    }

    public interface IPrinterItemEditWorkflowService
    {
        /// <summary>
        /// The message box is passed as a delegate returning MessageBoxResult, so the service asks
        /// the user only through the caller.
        /// </summary>
        AddA3OptionWorkflowResult AddA3Option(
            PrinterInfo printer,
            Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult> showMessage);

        bool RemoveA3Option(PrinterInfo printer);
        bool ClearOptions(PrinterInfo printer);
        /// <summary>
        /// Takes the whole collection so the row can be removed from it, and reports with a bool.
        /// </summary>
        bool RemovePrinter(ObservableCollection<PrinterInfo> printers, PrinterInfo printer);
    }
}
