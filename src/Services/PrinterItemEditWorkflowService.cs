using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Edits of one row of the printer list: remove it, add or remove its A3 queues, clear its
    /// options.
    /// </summary>
    public class PrinterItemEditWorkflowService : IPrinterItemEditWorkflowService
    {
        /// <summary>
        /// Refused (BlockedByDb) when the driver server knows the model and says it has no A3.
        /// A model the server confirms gets A3 queues with its A4 choices; for one whose A3
        /// support is unknown the user is asked first, and anything but Yes cancels.
        /// </summary>
        public AddA3OptionWorkflowResult AddA3Option(
            PrinterInfo printer,
            Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult> showMessage)
        {
            if (printer == null)
            {
                return new AddA3OptionWorkflowResult { Status = AddA3OptionWorkflowStatus.InvalidInput, Message = "프린터를 선택하세요." };
            }

            var knownToServer = printer.StandardDriver != null || printer.CompatibilityDriver != null;
            var a3Supported = printer.SupportsA3 || printer.DriverInstallProfiles.Any(p => p.PaperSize == "A3" && p.IsSupported);
            if (knownToServer && !a3Supported)
            {
                return new AddA3OptionWorkflowResult
                {
                    Status = AddA3OptionWorkflowStatus.BlockedByDb,
                    Message = $"{printer.Model} 모델은 드라이버 서버에 A3 미지원으로 등록되어 있어 A3 옵션을 추가할 수 없습니다."
                };
            }

            if (!a3Supported && showMessage(
                    $"{printer.Model} 모델의 A3 지원 여부를 확인할 수 없습니다.\nA3 옵션을 추가하시겠습니까?",
                    "A3 옵션 추가",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return new AddA3OptionWorkflowResult { Status = AddA3OptionWorkflowStatus.Cancelled, Message = "A3 옵션 추가를 취소했습니다." };
            }

            printer.A3Options = printer.A4Options.Clone();
            printer.ForceShowA3Options = true;
            return new AddA3OptionWorkflowResult { Status = AddA3OptionWorkflowStatus.Success, Message = "A3 옵션을 추가했습니다." };
        }

        public bool RemoveA3Option(PrinterInfo printer)
        {
            if (printer == null)
            {
                return false;
            }

            printer.A3Options = new PaperSizeOptions { IsLongEdge = true };
            printer.ForceShowA3Options = false;
            return true;
        }

        public bool ClearOptions(PrinterInfo printer)
        {
            if (printer == null)
            {
                return false;
            }

            printer.InstallMono = false;
            printer.InstallColor = false;
            printer.InstallScanner = false;
            printer.InstallFax = false;
            printer.A4Options = new PaperSizeOptions { IsLongEdge = true };
            printer.A3Options = new PaperSizeOptions { IsLongEdge = true };
            return true;
        }

        public bool RemovePrinter(ObservableCollection<PrinterInfo> printers, PrinterInfo printer)
        {
            return printer != null && printers.Remove(printer);
        }
    }
}
