/*
 * Builds a plain-text report for the named local print queues, one section per queue, and saves it
 * as a UTF-8 file in the temp folder. Each section lists the queue's user print ticket values and
 * its supported paper sizes, duplex modes and input bins. After that, for each feature, it gives
 * the full option list with the current choice marked. The two helpers only append lines to the
 * shared StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;

namespace SYDATRA.Services
{
    /// <summary>
    /// Dumps installed queues' current PrintTicket and PrintCapabilities (System.Printing, Windows
    /// only) as the text that PrintTicketFileParser reads.
    /// </summary>
    public class PrintTicketService
    {
        /// <summary>
        /// Writes the dump of each queue to a new file in the temp folder and returns its path.
        /// </summary>
        public string DumpToFile(IEnumerable<string> queueNames)
        {
            var text = new StringBuilder();
            text.AppendLine($"[정보] PrintTicket 덤프 {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // One local print server serves every queue and is disposed after the loop; each queue
            // is disposed at the end of its own iteration.
            using var server = new LocalPrintServer();
            foreach (var name in queueNames)
            {
                // A name that is not an installed queue makes GetPrintQueue throw, which ends the
                // dump with no file written.
                using var queue = server.GetPrintQueue(name);
                var ticket = queue.UserPrintTicket;
                var capabilities = queue.GetPrintCapabilities();
                text.AppendLine($"[{name}]");
                text.AppendLine("현재 PrintTicket 설정:");
                text.AppendLine($"- 컬러: {ticket.OutputColor}");
                text.AppendLine($"- 양면: {ticket.Duplexing}");
                text.AppendLine($"- 용지함: {ticket.InputBin}");
                text.AppendLine();
                text.AppendLine("지원 가능한 기능 (PrintCapabilities API)");
                // A size without a name is written as an empty entry.
                AppendList(text, "용지 크기:", capabilities.PageMediaSizeCapability.Select(size => size.PageMediaSizeName?.ToString() ?? string.Empty));
                AppendList(text, "양면 인쇄 모드:", capabilities.DuplexingCapability.Select(mode => mode.ToString()));
                AppendList(text, "용지함:", capabilities.InputBinCapability.Select(bin => bin.ToString()));
                text.AppendLine("━━━━━━━━━━━━━━━━━━━━");
                text.AppendLine();
                // Options and current value are compared as ToString text; when the ticket value
                // is null, no option is marked as current.
                AppendOptions(text, "PageOutputColor", capabilities.OutputColorCapability.Select(c => c.ToString()), ticket.OutputColor?.ToString());
                AppendOptions(text, "PageDuplex", capabilities.DuplexingCapability.Select(d => d.ToString()), ticket.Duplexing?.ToString());
                AppendOptions(text, "PageInputBin", capabilities.InputBinCapability.Select(b => b.ToString()), ticket.InputBin?.ToString());
                AppendOptions(text, "PageOrientation", capabilities.PageOrientationCapability.Select(o => o.ToString()), ticket.PageOrientation?.ToString());
                text.AppendLine();
            }

            // The name has one-second resolution, so two dumps within the same second share a path
            // and the later one overwrites the earlier.
            var path = Path.Combine(Path.GetTempPath(), $"SYDATRA_PrintTicket_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            File.WriteAllText(path, text.ToString(), Encoding.UTF8);
            return path;
        }

        private static void AppendList(StringBuilder text, string heading, IEnumerable<string> values)
        {
            text.AppendLine(heading);
            foreach (var value in values)
            {
                text.AppendLine($"  - {value}");
            }
        }

        private static void AppendOptions(StringBuilder text, string feature, IEnumerable<string> options, string? current)
        {
            // The options are materialised once, so the count and the listing come from the same
            // sequence.
            var list = options.ToList();
            text.AppendLine($"? {feature}");
            text.AppendLine($"옵션 ({list.Count}개):");
            foreach (var option in list)
            {
                text.AppendLine(option == current ? $"  ? {option} [현재 선택됨]" : $"  ? {option}");
            }
        }
    }
}
