using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlroDor.Core.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Keeps the window's printer list: one row per device address and one default printer.
    /// </summary>
    public class PrinterCollectionWorkflowService : IPrinterCollectionWorkflowService
    {
        /// <summary>
        /// A printer whose address is already listed replaces that row in place, keeping its
        /// selection; a new one is added at the end.
        /// </summary>
        public void AddOrUpdatePrinter(ObservableCollection<PrinterInfo> printers, PrinterInfo printer, bool forceSilent = false)
        {
            var existing = printers.FirstOrDefault(p => string.Equals(p.IP, printer.IP, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                printers.Add(printer);
                return;
            }

            printer.IsSelected = existing.IsSelected;
            printers[printers.IndexOf(existing)] = printer;
        }

        /// <summary>
        /// A printer the user added by hand: listed like a scanned one, and selected.
        /// </summary>
        public void AddExplicitPrinter(ObservableCollection<PrinterInfo> printers, PrinterInfo printer)
        {
            AddOrUpdatePrinter(printers, printer);
            printer.IsSelected = true;
        }

        public void EnsureSingleDefaultPrinter(ObservableCollection<PrinterInfo> printers, PrinterInfo? changedPrinter)
        {
            var keep = changedPrinter != null && changedPrinter.IsDefaultPrinter
                ? changedPrinter
                : printers.FirstOrDefault(p => p.IsDefaultPrinter);
            foreach (var printer in printers.Where(p => p != keep))
            {
                printer.IsDefaultPrinter = false;
            }
        }

        /// <summary>
        /// The row of the same address is the one a rescan or a repeated manual add replaces, so
        /// it is not another default.
        /// </summary>
        public bool HasOtherDefaultPrinter(ObservableCollection<PrinterInfo> printers, PrinterInfo printer)
        {
            return printers.Any(p => p.IsDefaultPrinter && !string.Equals(p.IP, printer.IP, StringComparison.OrdinalIgnoreCase));
        }
    }
}
