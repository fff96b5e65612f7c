/*
 * Reads a text log that describes installed printers, turns it into one options record per
 * printer, and then renders those records as a Korean summary report. ParseFile scans the lines in
 * one pass as a small state machine. A bracketed header opens a new ParsedPrinterOptions. Section
 * marker lines and option-count lines decide which list the following option lines feed. Two
 * look-ahead steps pull the current settings and a PrintCapabilities block for the same printer.
 * FormatResults then reads the filled lists and the derived Supports flags, using the
 * name-extraction and translation helpers to build each line, and IsRearTrayBin is the rear-tray
 * rule shared by the flag and both report listings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SYDATRA.Services
{
    /// <summary>
    /// 로그 파일에서 PrintTicket 정보를 파싱하는 클래스
    /// </summary>
    public class PrintTicketFileParser
    {
        /// <summary>
        /// 파싱된 프린터 옵션 정보
        /// </summary>
        public class ParsedPrinterOptions
        {
            /// <summary>
            /// Taken from the bracketed header with the brackets stripped. Every list below keeps
            /// insertion order and holds no exact-duplicate entries, because each add in ParseFile
            /// and ParseCapabilitiesSection first checks Contains.
            /// </summary>
            public string PrinterName { get; set; } = string.Empty;
            public List<string> AvailableColorModes { get; set; } = new List<string>();
            public List<string> AvailableDuplexModes { get; set; } = new List<string>();
            public List<string> AvailableInputBins { get; set; } = new List<string>();
            public List<string> AvailablePageSizes { get; set; } = new List<string>();
            public List<string> AvailableMediaTypes { get; set; } = new List<string>();
            public List<string> AvailableOrientations { get; set; } = new List<string>();
            /// <summary>
            /// These stay null unless a current-settings block for this printer names them, and
            /// each holds the text between the first and second colon of its line.
            /// </summary>
            public string? CurrentColorMode { get; set; }
            public string? CurrentDuplexMode { get; set; }
            public string? CurrentInputBin { get; set; }

            /// <summary>
            /// 컬러 인쇄 지원 여부
            /// </summary>
            public bool SupportsColor
            {
                get
                {
                    // A mode counts as color when its name contains "Color" but not "Monochrome",
                    // in any case. So "Color" qualifies and "Monochrome" does not, and a list
                    // holding both sets this flag and SupportsMonochrome together.
                    return AvailableColorModes.Any(m => 
                        m.Contains("Color", StringComparison.OrdinalIgnoreCase) && 
                        !m.Contains("Monochrome", StringComparison.OrdinalIgnoreCase));
                }
            }

            /// <summary>
            /// 흑백 인쇄 지원 여부
            /// </summary>
            public bool SupportsMonochrome
            {
                get
                {
                    // Any name containing "Monochrome" in any case counts. An empty list gives
                    // false, as it does for every Supports flag.
                    return AvailableColorModes.Any(m => 
                        m.Contains("Monochrome", StringComparison.OrdinalIgnoreCase));
                }
            }

            /// <summary>
            /// 양면 인쇄 지원 여부
            /// </summary>
            public bool SupportsDuplex
            {
                get
                {
                    // Matches "TwoSidedLongEdge" and "TwoSidedShortEdge" alike, while a list
                    // holding only "OneSided" gives false.
                    return AvailableDuplexModes.Any(m => 
                        m.Contains("TwoSided", StringComparison.OrdinalIgnoreCase));
                }
            }

            /// <summary>
            /// 수동 급지 지원 여부
            /// </summary>
            public bool SupportsManualFeed
            {
                get
                {
                    // Tests the full stored bin string, so "Manual" anywhere in it, including
                    // inside a parenthesised detail, counts.
                    return AvailableInputBins.Any(b => 
                        b.Contains("Manual", StringComparison.OrdinalIgnoreCase));
                }
            }

            /// <summary>
            /// 후면 트레이 지원 여부
            /// </summary>
            public bool SupportsRearTray => AvailableInputBins.Any(IsRearTrayBin);

            /// <summary>
            /// 후면 트레이 용지함 (Rear, Back, SheetFeeder, 후면); SheetFeeder covers AutoSheetFeeder.
            /// </summary>
            public static bool IsRearTrayBin(string bin) =>
                bin.Contains("Rear", StringComparison.OrdinalIgnoreCase) ||
                bin.Contains("Back", StringComparison.OrdinalIgnoreCase) ||
                bin.Contains("SheetFeeder", StringComparison.OrdinalIgnoreCase) ||
                bin.Contains("후면", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 로그 파일에서 프린터별 PrintTicket 정보 파싱
        /// </summary>
        public static List<ParsedPrinterOptions> ParseFile(string filePath)
        {
            // Records come out in header order. A printer is added to results only when the next
            // header arrives or the file ends, so the record being filled is always the newest
            // one.
            var results = new List<ParsedPrinterOptions>();

            try
            {
                // A missing path raises FileNotFoundException with the path in its message rather
                // than returning an empty list. An existing empty file returns an empty list.
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException($"파일을 찾을 수 없습니다: {filePath}");
                }

                // The whole file is loaded at once so the look-ahead steps below can index lines
                // beyond i.
                var lines = File.ReadAllLines(filePath, Encoding.UTF8);
                // Parser state: the printer being filled, the section name from the last marker
                // line, and whether an option-count line has been seen since that marker. Option
                // lines are collected only while both the section and the flag are set.
                ParsedPrinterOptions? currentPrinter = null;
                string? currentSection = null;
                bool inOptionsList = false;

                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];

                    // 프린터 이름 찾기: [프린터이름]
                    if (line.StartsWith("[") && line.EndsWith("]") && 
                        !line.Contains("디버그") && !line.Contains("정보"))
                    {
                        // A header must start with '[' and end with ']' with no surrounding
                        // spaces, and lines containing "디버그" or "정보" are not treated as headers.
                        // The previous printer is stored before the new one replaces it; for
                        // example, "[Office A]" gives PrinterName "Office A".
                        if (currentPrinter != null)
                        {
                            results.Add(currentPrinter);
                        }
                        currentPrinter = new ParsedPrinterOptions
                        {
                            PrinterName = line.Trim('[', ']')
                        };
                        // Section and option flag are reset so a new printer never inherits the
                        // previous printer's list target.
                        currentSection = null;
                        inOptionsList = false;
                        continue;
                    }

                    // Until the first header no record exists, so every line above it is skipped.
                    if (currentPrinter == null) continue;

                    // 현재 설정 파싱
                    if (line.Contains("현재 PrintTicket 설정:"))
                    {
                        // 다음 몇 줄에서 현재 설정 추출
                        for (int j = i + 1; j < Math.Min(i + 10, lines.Length); j++)
                        {
                            // Looks at no more than nine lines after the marker, fewer near the
                            // end of the file. Each value is the trimmed text between the first
                            // and second colon, so "- 컬러: Color" yields "Color". A later line with
                            // the same key overwrites an earlier one, and a line matching the stop
                            // test ends the look-ahead early.
                            var settingLine = lines[j];
                            if (settingLine.StartsWith("- 컬러:"))
                            {
                                currentPrinter.CurrentColorMode = settingLine.Split(':')[1].Trim();
                            }
                            else if (settingLine.StartsWith("- 양면:"))
                            {
                                currentPrinter.CurrentDuplexMode = settingLine.Split(':')[1].Trim();
                            }
                            else if (settingLine.StartsWith("- 용지함:"))
                            {
                                currentPrinter.CurrentInputBin = settingLine.Split(':')[1].Trim();
                            }
                            else if (settingLine.Contains("??") || settingLine.Contains("??"))
                            {
                                break;
                            }
                        }
                        // i is not advanced, so the main loop still visits these setting lines
                        // afterwards and they pass through the checks below.
                        continue;
                    }

                    // 섹션 감지: ? PageOutputColor 또는 ? PageDuplex
                    if (line.StartsWith("?"))
                    {
                        // A line whose first character is '?' is a section marker, and all leading
                        // '?' are removed before trimming to give the section name. Because this
                        // test uses the untrimmed line, an option line beginning with '?' must be
                        // indented, or it is read as a new section.
                        currentSection = line.TrimStart('?').Trim();
                        inOptionsList = false;
                        continue;
                    }

                    // 옵션 목록 시작
                    if (line.Contains("옵션 (") && line.Contains("개):"))
                    {
                        // Option lines count only after a line such as "옵션 (N개):" that follows the
                        // section marker. The next section marker, a new printer or a capabilities
                        // block clears the flag again.
                        inOptionsList = true;
                        continue;
                    }

                    // PrintCapabilities 섹션 파싱
                    if (line.Contains("지원 가능한 기능 (PrintCapabilities API)"))
                    {
                        // The capabilities block is read ahead without moving i. The main loop
                        // then walks over the same lines again, so the option list ends here.
                        ParseCapabilitiesSection(lines, i, currentPrinter);
                        inOptionsList = false;
                        continue;
                    }

                    // 컬러 모드 옵션
                    if (!string.IsNullOrEmpty(currentSection) && inOptionsList &&
                        (currentSection.Contains("PageOutputColor", StringComparison.OrdinalIgnoreCase) ||
                         currentSection.Contains("OutputColor", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Section names are matched by substring in branch order, and the first
                        // matching branch wins; "PageOutputColor" also contains "OutputColor".
                        // Each branch adds the extracted name only when it is nonempty and not
                        // already present, so lines that are neither '?' nor '-' entries are
                        // ignored.
                        var optionName = ExtractOptionName(line);
                        if (!string.IsNullOrEmpty(optionName) && 
                            !currentPrinter.AvailableColorModes.Contains(optionName))
                        {
                            currentPrinter.AvailableColorModes.Add(optionName);
                        }
                    }
                    // 양면 인쇄 옵션
                    else if (!string.IsNullOrEmpty(currentSection) && inOptionsList && 
                             currentSection.Contains("Duplex", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any section name containing "Duplex", such as "PageDuplex", feeds this
                        // list.
                        var optionName = ExtractOptionName(line);
                        if (!string.IsNullOrEmpty(optionName) && 
                            !currentPrinter.AvailableDuplexModes.Contains(optionName))
                        {
                            currentPrinter.AvailableDuplexModes.Add(optionName);
                        }
                    }
                    // 용지함 (InputBin) 옵션
                    else if (!string.IsNullOrEmpty(currentSection) && inOptionsList && 
                             (currentSection.Contains("InputBin", StringComparison.OrdinalIgnoreCase) || 
                              currentSection.Contains("PageInputBin", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Bins gathered here drive SupportsManualFeed, SupportsRearTray and the
                        // rear-tray marks in the report.
                        var optionName = ExtractOptionName(line);
                        if (!string.IsNullOrEmpty(optionName) && 
                            !currentPrinter.AvailableInputBins.Contains(optionName))
                        {
                            currentPrinter.AvailableInputBins.Add(optionName);
                        }
                    }
                    // 용지 크기
                    else if (!string.IsNullOrEmpty(currentSection) && inOptionsList && 
                             currentSection.Contains("PageMediaSize", StringComparison.OrdinalIgnoreCase))
                    {
                        // Sizes from this list and from ParseCapabilitiesSection share one list.
                        // Deduplication is by exact string, so the same size written differently
                        // in the two sources appears twice.
                        var optionName = ExtractOptionName(line);
                        if (!string.IsNullOrEmpty(optionName) && 
                            !currentPrinter.AvailablePageSizes.Contains(optionName))
                        {
                            currentPrinter.AvailablePageSizes.Add(optionName);
                        }
                    }
                    // 용지 종류
                    else if (!string.IsNullOrEmpty(currentSection) && inOptionsList && 
                             currentSection.Contains("PageMediaType", StringComparison.OrdinalIgnoreCase))
                    {
                        var optionName = ExtractOptionName(line);
                        if (!string.IsNullOrEmpty(optionName) && 
                            !currentPrinter.AvailableMediaTypes.Contains(optionName))
                        {
                            currentPrinter.AvailableMediaTypes.Add(optionName);
                        }
                    }
                    // 인쇄 방향
                    else if (!string.IsNullOrEmpty(currentSection) && inOptionsList && 
                             currentSection.Contains("PageOrientation", StringComparison.OrdinalIgnoreCase))
                    {
                        var optionName = ExtractOptionName(line);
                        if (!string.IsNullOrEmpty(optionName) && 
                            !currentPrinter.AvailableOrientations.Contains(optionName))
                        {
                            currentPrinter.AvailableOrientations.Add(optionName);
                        }
                    }
                }

                // 마지막 프린터 추가
                if (currentPrinter != null)
                {
                    // The last printer has no following header, so it is added here; without this
                    // step the final record would be lost.
                    results.Add(currentPrinter);
                }
            }
            catch (Exception)
            {
                // 파싱 오류는 호출자에서 처리하도록 예외를 re-throw
                throw;
            }

            return results;
        }

        /// <summary>
        /// 옵션 줄에서 옵션 이름 추출
        /// </summary>
        private static string ExtractOptionName(string line)
        {
            // Only trimmed lines starting with '?' or '-' are entries. Anything else yields an
            // empty string, which the callers treat as no option.
            if (!line.Trim().StartsWith("?") && !line.Trim().StartsWith("-"))
                return string.Empty;

            // Strips all leading '?' and '-' characters, then whitespace. For example, '  - Color
            // (DisplayName="컬러") [현재 선택됨]' becomes 'Color (DisplayName="컬러")' after the cut below.
            var cleaned = line.Trim().TrimStart('?', '-').Trim();
            
            // "(현재 선택)" 등의 표시 제거
            if (cleaned.Contains("[현재 선택"))
            {
                // Everything from the first "[현재 선택" onward is dropped, so the current-selection
                // mark does not turn the selected option into a separate entry.
                cleaned = cleaned.Substring(0, cleaned.IndexOf("[현재 선택")).Trim();
            }
            if (cleaned.Contains("[디버그:"))
            {
                // Debug annotations are cut the same way. Because the two cuts run one after
                // another, the result always ends before whichever tag comes first.
                cleaned = cleaned.Substring(0, cleaned.IndexOf("[디버그:")).Trim();
            }

            return cleaned;
        }

        /// <summary>
        /// PrintCapabilities 섹션 파싱
        /// </summary>
        private static void ParseCapabilitiesSection(string[] lines, int startIndex, ParsedPrinterOptions printer)
        {
            // Scans from the line after the capabilities heading until a line containing a run of
            // "━" or the end of the file. It does not report where it stopped. Headings are
            // matched on the untrimmed line, so they must start at the first column, while entries
            // may be indented.
            for (int i = startIndex + 1; i < lines.Length; i++)
            {
                var line = lines[i];
                
                if (line.Contains("━━━━━━")) break;

                // 용지 크기
                if (line.StartsWith("용지 크기"))
                {
                    // The heading line is skipped and each following '-' line is taken as one
                    // entry, until the first line without a dash, which is read next.
                    i++;
                    // Each entry is the trimmed line without its leading dashes, so "  - A4"
                    // becomes "A4", and an identical existing entry is skipped.
                    while (i < lines.Length && lines[i].Trim().StartsWith("-"))
                    {
                        var size = lines[i].Trim().TrimStart('-').Trim();
                        if (!printer.AvailablePageSizes.Contains(size))
                        {
                            printer.AvailablePageSizes.Add(size);
                        }
                        i++;
                    }
                    // i now points at the next heading; step back so the for loop reads it.
                    i--;
                }
                // 양면 인쇄
                else if (line.StartsWith("양면 인쇄 모드"))
                {
                    // Same read-and-step-back scheme as page sizes, feeding the duplex list.
                    i++;
                    while (i < lines.Length && lines[i].Trim().StartsWith("-"))
                    {
                        var mode = lines[i].Trim().TrimStart('-').Trim();
                        if (!printer.AvailableDuplexModes.Contains(mode))
                        {
                            printer.AvailableDuplexModes.Add(mode);
                        }
                        i++;
                    }
                    // i now points at the next heading; step back so the for loop reads it.
                    i--;
                }
                // 용지함
                else if (line.StartsWith("용지함"))
                {
                    // The heading test is a prefix test, so any line starting with "용지함" enters
                    // this branch.
                    i++;
                    while (i < lines.Length && lines[i].Trim().StartsWith("-"))
                    {
                        var bin = lines[i].Trim().TrimStart('-').Trim();
                        if (!printer.AvailableInputBins.Contains(bin))
                        {
                            printer.AvailableInputBins.Add(bin);
                        }
                        i++;
                    }
                    // i now points at the next heading; step back so the for loop reads it.
                    i--;
                }
            }
        }

        /// <summary>
        /// 파싱 결과를 설치 가능한 옵션 요약 형태로 변환
        /// </summary>
        public static string FormatResults(List<ParsedPrinterOptions> printers, string? originalContent = null)
        {
            // Builds one block per printer in list order, then an overall summary, a per-printer
            // flag table and, optionally, the raw content, and returns the text without writing it
            // anywhere. An empty list still produces the headers and a summary of zeros.
            var builder = new StringBuilder();
            
            // "=".PadRight(70, '=') gives a rule of exactly 70 '=' characters.
            builder.AppendLine("=" .PadRight(70, '='));
            builder.AppendLine("  프린터 설치 가능 옵션 추출 결과");
            builder.AppendLine("=" .PadRight(70, '='));
            builder.AppendLine();

            foreach (var printer in printers)
            {
                builder.AppendLine($"?? 프린터: {printer.PrinterName}");
                builder.AppendLine("-" .PadRight(70, '-'));
                builder.AppendLine();

                // 현재 선택된 설정 (참고용)
                if (!string.IsNullOrEmpty(printer.CurrentColorMode) || 
                    !string.IsNullOrEmpty(printer.CurrentDuplexMode))
                {
                    // The block appears only when the color or duplex mode is known. A current
                    // input bin is shown inside it but cannot open it on its own.
                    builder.AppendLine("?? 현재 설정 (참고):");
                    if (!string.IsNullOrEmpty(printer.CurrentColorMode))
                    {
                        builder.AppendLine($"  ? 현재 컬러 모드: {printer.CurrentColorMode}");
                    }
                    if (!string.IsNullOrEmpty(printer.CurrentDuplexMode))
                    {
                        builder.AppendLine($"  ? 현재 양면 설정: {printer.CurrentDuplexMode}");
                    }
                    if (!string.IsNullOrEmpty(printer.CurrentInputBin))
                    {
                        builder.AppendLine($"  ? 현재 용지함: {printer.CurrentInputBin}");
                    }
                    builder.AppendLine();
                }

                // 설치 가능한 옵션들
                builder.AppendLine("?? 설치 가능한 컬러 모드:");
                // The color, duplex and input-bin headings always print, with "(정보 없음)" when
                // empty, whereas the page-size and orientation sections are left out entirely when
                // empty.
                if (printer.AvailableColorModes.Any())
                {
                    foreach (var mode in printer.AvailableColorModes)
                    {
                        // Shows the name before the first '(' plus the DisplayName value in
                        // parentheses when present, so 'Color (DisplayName="컬러")' prints as "Color
                        // (컬러)".
                        var simpleName = ExtractSimpleName(mode);
                        var displayName = ExtractDisplayName(mode);
                        if (!string.IsNullOrEmpty(displayName))
                        {
                            builder.AppendLine($"  ? {simpleName} ({displayName})");
                        }
                        else
                        {
                            builder.AppendLine($"  ? {simpleName}");
                        }
                    }
                }
                else
                {
                    builder.AppendLine("  (정보 없음)");
                }
                builder.AppendLine();

                builder.AppendLine("?? 설치 가능한 양면 인쇄 모드:");
                if (printer.AvailableDuplexModes.Any())
                {
                    foreach (var mode in printer.AvailableDuplexModes)
                    {
                        var simpleName = ExtractSimpleName(mode);
                        // Translation runs on the simple name. An unrecognized mode yields an
                        // empty string, which leaves the line ending in " - ".
                        var translatedName = TranslateDuplexMode(simpleName);
                        builder.AppendLine($"  ? {simpleName} - {translatedName}");
                    }
                }
                else
                {
                    builder.AppendLine("  (정보 없음)");
                }
                builder.AppendLine();

                builder.AppendLine("?? 설치 가능한 용지함 (급지 방법):");
                if (printer.AvailableInputBins.Any())
                {
                    foreach (var bin in printer.AvailableInputBins)
                    {
                        // The label uses the display name first, then the built-in translation,
                        // then the bare name. The rear-tray check uses the full bin string, so a
                        // rear word found only in the parenthesised detail still sets the mark.
                        var simpleName = ExtractSimpleName(bin);
                        var displayName = ExtractDisplayName(bin);
                        var translatedName = TranslateInputBin(simpleName);
                        
                        // 후면 트레이 감지
                        var isRearTray = ParsedPrinterOptions.IsRearTrayBin(bin);
                        var rearMark = isRearTray ? " [후면트레이]" : "";
                        
                        if (!string.IsNullOrEmpty(displayName))
                        {
                            builder.AppendLine($"  ? {simpleName} - {displayName}{rearMark}");
                        }
                        else if (!string.IsNullOrEmpty(translatedName))
                        {
                            builder.AppendLine($"  ? {simpleName} - {translatedName}{rearMark}");
                        }
                        else
                        {
                            builder.AppendLine($"  ? {simpleName}{rearMark}");
                        }
                    }
                    
                    builder.AppendLine();
                    // This verdict comes from SupportsRearTray, the same rule as the rear flags
                    // above.
                    if (printer.SupportsRearTray)
                    {
                        builder.AppendLine($"  >> 후면 트레이 감지됨");
                    }
                    else
                    {
                        builder.AppendLine($"  >> 후면 트레이 감지 안됨");
                    }
                }
                else
                {
                    builder.AppendLine("  (정보 없음)");
                }
                builder.AppendLine();

                if (printer.AvailablePageSizes.Any())
                {
                    builder.AppendLine("?? 설치 가능한 용지 크기:");
                    // Caps the list at ten, so fourteen sizes print ten lines and then "... 외 4개".
                    foreach (var size in printer.AvailablePageSizes.Take(10)) // 처음 10개만
                    {
                        builder.AppendLine($"  ? {size}");
                    }
                    if (printer.AvailablePageSizes.Count > 10)
                    {
                        builder.AppendLine($"  ... 외 {printer.AvailablePageSizes.Count - 10}개");
                    }
                    builder.AppendLine();
                }

                if (printer.AvailableOrientations.Any())
                {
                    builder.AppendLine("?? 설치 가능한 방향:");
                    foreach (var orientation in printer.AvailableOrientations)
                    {
                        // Same simple-name and translation pattern as the duplex modes;
                        // "Landscape" prints as "Landscape - 가로".
                        var simpleName = ExtractSimpleName(orientation);
                        var translatedName = TranslateOrientation(simpleName);
                        builder.AppendLine($"  ? {simpleName} - {translatedName}");
                    }
                    builder.AppendLine();
                }

                builder.AppendLine("=" .PadRight(70, '='));
                builder.AppendLine();
            }

            // 요약 정보
            builder.AppendLine("?? 전체 요약:");
            // Each count tests every printer against one flag, so a printer with both color and
            // monochrome modes is counted in both lines.
            builder.AppendLine($"  분석된 프린터: {printers.Count}대");
            builder.AppendLine($"  컬러 지원: {printers.Count(p => p.SupportsColor)}대");
            builder.AppendLine($"  흑백 지원: {printers.Count(p => p.SupportsMonochrome)}대");
            builder.AppendLine($"  양면 인쇄 지원: {printers.Count(p => p.SupportsDuplex)}대");
            builder.AppendLine($"  수동 급지 지원: {printers.Count(p => p.SupportsManualFeed)}대");
            builder.AppendLine($"  후면 트레이 지원: {printers.Count(p => p.SupportsRearTray)}대");
            builder.AppendLine();
            
            // 프린터별 기능 감지 상태
            builder.AppendLine("?? 프린터별 기능 감지 상태:");
            foreach (var printer in printers)
            {
                // The leading "\n" plus AppendLine's own newline leaves a blank line before each
                // printer name.
                builder.AppendLine($"\n  [{printer.PrinterName}]");
                builder.AppendLine($"    컬러: {(printer.SupportsColor ? "O" : "X")} | 흑백: {(printer.SupportsMonochrome ? "O" : "X")}");
                builder.AppendLine($"    양면: {(printer.SupportsDuplex ? "O" : "X")} | 수동급지: {(printer.SupportsManualFeed ? "O" : "X")} | 후면트레이: {(printer.SupportsRearTray ? "O" : "X")}");
                
                if (printer.AvailableInputBins.Any())
                {
                    builder.AppendLine($"    용지함 옵션 ({printer.AvailableInputBins.Count}개):");
                    foreach (var bin in printer.AvailableInputBins)
                    {
                        // The same rear-tray rule as the detailed listing and SupportsRearTray.
                        var isRearTray = ParsedPrinterOptions.IsRearTrayBin(bin);
                        var marker = isRearTray ? " <- 후면트레이 감지!" : "";
                        // The full stored bin strings are listed here, unlike the simple names in
                        // the detailed block.
                        builder.AppendLine($"      - {bin}{marker}");
                    }
                }
            }
            builder.AppendLine();
            builder.AppendLine();
            
            // 원본 전체 분석 결과 추가
            if (!string.IsNullOrEmpty(originalContent))
            {
                // The raw content is appended verbatim after a banner. A null or empty value skips
                // the banner as well.
                builder.AppendLine();
                builder.AppendLine();
                builder.AppendLine("━".PadRight(70, '━'));
                builder.AppendLine("━".PadRight(70, '━'));
                builder.AppendLine("  ?? 원본 전체 분석 결과 (PrintCapabilities 상세)");
                builder.AppendLine("━".PadRight(70, '━'));
                builder.AppendLine("━".PadRight(70, '━'));
                builder.AppendLine();
                builder.AppendLine(originalContent);
            }

            return builder.ToString();
        }

        /// <summary>
        /// 전체 옵션 문자열에서 간단한 이름만 추출
        /// 예: "SimplexMonochrome (PageOutputColor = Monochrome..." -> "SimplexMonochrome"
        /// </summary>
        private static string ExtractSimpleName(string fullOption)
        {
            // "(" 이전의 문자열만 반환
            var openParen = fullOption.IndexOf('(');
            // Without a '(' the input is returned as is, untrimmed; "Tray1 (Upper)" gives "Tray1".
            if (openParen >= 0)
            {
                return fullOption.Substring(0, openParen).Trim();
            }
            return fullOption;
        }

        /// <summary>
        /// DisplayName 파라미터값 추출
        /// 예: "...PageOutputColor (DisplayName=\"컬러\")" -> "컬러"
        /// </summary>
        private static string ExtractDisplayName(string fullOption)
        {
            // Takes the first DisplayName="..." that has a nonempty value. DisplayName="" does not
            // match and gives an empty string.
            var match = System.Text.RegularExpressions.Regex.Match(
                fullOption, 
                @"DisplayName=""([^""]+)""");
            
            if (match.Success)
            {
                // Group 1 is the text between the quotes, without them.
                return match.Groups[1].Value;
            }
            
            return string.Empty;
        }

        /// <summary>
        /// 양면 인쇄 모드 간단한 한글 설명
        /// </summary>
        private static string TranslateDuplexMode(string mode)
        {
            // Substring tests run in order and the first match wins; any other mode gives an empty
            // string.
            if (mode.Contains("OneSided", StringComparison.OrdinalIgnoreCase))
                return "단면";
            if (mode.Contains("TwoSidedLongEdge", StringComparison.OrdinalIgnoreCase))
                return "양면 (긴 쪽 철)";
            if (mode.Contains("TwoSidedShortEdge", StringComparison.OrdinalIgnoreCase))
                return "양면 (짧은 쪽 철)";
            return "";
        }

        /// <summary>
        /// 용지함 (급지 트레이) 간단한 한글 설명
        /// </summary>
        private static string TranslateInputBin(string bin)
        {
            // Order matters: "Auto" is tested first, so "AutoSheetFeeder" translates to "자동 선택"
            // while IsRearTrayBin still marks it as rear. Only Tray1 to Tray3 get labels.
            if (bin.Contains("Auto", StringComparison.OrdinalIgnoreCase))
                return "자동 선택";
            if (bin.Contains("Manual", StringComparison.OrdinalIgnoreCase))
                return "수동 급지";
            if (bin.Contains("Tray1", StringComparison.OrdinalIgnoreCase))
                return "용지함 1";
            if (bin.Contains("Tray2", StringComparison.OrdinalIgnoreCase))
                return "용지함 2";
            if (bin.Contains("Tray3", StringComparison.OrdinalIgnoreCase))
                return "용지함 3";
            return "";
        }

        /// <summary>
        /// 방향 간단한 한글 설명
        /// </summary>
        private static string TranslateOrientation(string orientation)
        {
            // Substring test, so any name containing "Portrait" maps to 세로. Names matching neither
            // word give an empty string, leaving a trailing " - " in the listing.
            if (orientation.Contains("Portrait", StringComparison.OrdinalIgnoreCase))
                return "세로";
            if (orientation.Contains("Landscape", StringComparison.OrdinalIgnoreCase))
                return "가로";
            return "";
        }
    }
}
