/*
 * Formats install totals into a multi-line message: the printer line always appears, scanner and
 * fax lines only when that type had at least one success or failure, then one bullet per failed
 * item in printer, scanner, fax order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SYDATRA.Presentation;

/// <summary>
/// The text the window shows after an install: counts per device type and the failures.
/// </summary>
public class InstallationResultPresenter
{
    /// <summary>
    /// Failure lists must be non-null, even when empty, because Concat rejects null. Example:
    /// printers 2 and 1 with one failure named, scanners and fax 0 and 0, gives the printer count
    /// line and one bullet.
    /// </summary>
    public string BuildResultMessage(
        int printerSuccessCount, int printerFailureCount, List<string> printerFailedItems,
        int scannerSuccessCount, int scannerFailureCount, List<string> scannerFailedItems,
        int faxSuccessCount, int faxFailureCount, List<string> faxFailedItems)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"프린터: 성공 {printerSuccessCount}개, 실패 {printerFailureCount}개");
        if (scannerSuccessCount + scannerFailureCount > 0)
        {
            builder.AppendLine($"스캐너: 성공 {scannerSuccessCount}개, 실패 {scannerFailureCount}개");
        }

        if (faxSuccessCount + faxFailureCount > 0)
        {
            builder.AppendLine($"팩스: 성공 {faxSuccessCount}개, 실패 {faxFailureCount}개");
        }

        foreach (var failed in printerFailedItems.Concat(scannerFailedItems).Concat(faxFailedItems))
        {
            builder.AppendLine($"• {failed}");
        }

        // TrimEnd drops the newline after the last line.
        return builder.ToString().TrimEnd();
    }
}
