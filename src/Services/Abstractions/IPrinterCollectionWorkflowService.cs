using System.Collections.ObjectModel;
using AlroDor.Core.Models;

namespace SYDATRA.Services.Abstractions
{
    public interface IPrinterCollectionWorkflowService
    {
        /// <summary>
        /// forceSilent lets an add or update run without asking the user.
        /// </summary>
        void AddOrUpdatePrinter(ObservableCollection<PrinterInfo> printers, PrinterInfo printer, bool forceSilent = false);

        void AddExplicitPrinter(ObservableCollection<PrinterInfo> printers, PrinterInfo printer);

        /// <summary>
        /// 기본 프린터는 항상 하나만 유지
        /// </summary>
        void EnsureSingleDefaultPrinter(ObservableCollection<PrinterInfo> printers, PrinterInfo? changedPrinter);

        /// <summary>
        /// Whether a row of another device (another address) is the default.
        /// </summary>
        bool HasOtherDefaultPrinter(ObservableCollection<PrinterInfo> printers, PrinterInfo printer);
    }
}
