using System.Collections.Generic;
using System.Linq;
using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Copies a listed printer, so the same device can be installed again with other options.
    /// </summary>
    public class DuplicatePrinterWorkflowService : IDuplicatePrinterWorkflowService
    {
        private readonly IAutoInstallConfigService _autoInstallConfigService;

        public DuplicatePrinterWorkflowService(IAutoInstallConfigService autoInstallConfigService)
        {
            _autoInstallConfigService = autoInstallConfigService;
        }

        /// <summary>
        /// The copy has its own options, is not selected nor default, and is named after the
        /// source (its printer name, else its model) with the first number no listed printer has.
        /// </summary>
        public DuplicatePrinterWorkflowResult Execute(PrinterInfo sourcePrinter, IEnumerable<PrinterInfo> existingPrinters)
        {
            if (sourcePrinter == null)
            {
                return new DuplicatePrinterWorkflowResult { Status = DuplicatePrinterWorkflowStatus.InvalidInput, Message = "복제할 프린터를 선택하세요." };
            }

            var copy = sourcePrinter.Clone();
            copy.IsSelected = false;
            copy.IsDefaultPrinter = false;
            copy.PrinterName = _autoInstallConfigService.ResolveUniquePrinterName(
                DisplayName(sourcePrinter),
                existingPrinters.Select(DisplayName));
            return new DuplicatePrinterWorkflowResult
            {
                Status = DuplicatePrinterWorkflowStatus.Success,
                DuplicatedPrinter = copy,
                Message = $"{copy.PrinterName} 프린터를 복제했습니다."
            };
        }

        private static string DisplayName(PrinterInfo printer) =>
            string.IsNullOrWhiteSpace(printer.PrinterName) ? printer.Model : printer.PrinterName;
    }
}
