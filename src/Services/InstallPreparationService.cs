/*
 * Turns selected printers into a dictionary of install items per printer, plus failure lines and
 * error reports for printers that cannot be installed. PrepareAsync works in order: fill in
 * missing IPP data, look up drivers for printers that have none, validate, then build items.
 * RefreshInstallItemNamesAgainstCurrentPrinters is meant to run on the resulting dictionary before
 * installing, so that queue names are unique against the system. Item building reads only the
 * printer's options and sets name, port, driver choice and print settings for each queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using SYDATRA.Helpers;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Turns the selected printers and their options into the queues to install.
    /// </summary>
    public class InstallPreparationService : IInstallPreparationService
    {
        private readonly PrinterValidationService _validationService;
        private readonly DriverSearchService _driverSearchService;
        private readonly WindowsPrinterService _windowsPrinterService;
        private readonly IAutoInstallConfigService _autoInstallConfigService;

        public InstallPreparationService(
            PrinterValidationService validationService,
            DriverSearchService driverSearchService,
            WindowsPrinterService windowsPrinterService,
            IAutoInstallConfigService autoInstallConfigService)
        {
            _validationService = validationService;
            _driverSearchService = driverSearchService;
            _windowsPrinterService = windowsPrinterService;
            _autoInstallConfigService = autoInstallConfigService;
        }

        /// <summary>
        /// Printers not asked over IPP yet are asked; a printer without drivers is looked up on the
        /// driver server and configured (with its saved config, if it came from one). Printers that
        /// fail validation, have no installable driver or no queue chosen are refused with the
        /// reason and an error report.
        /// </summary>
        public async Task<InstallPreparationResult> PrepareAsync(
            List<PrinterInfo> selectedPrinters,
            Func<List<PrinterInfo>, Task> queryIppCapabilitiesAsync,
            Action<PrinterInfo, DbDriverSearchResult?, SimplePrinterConfig> applyPrinterConfiguration,
            bool skipConfiguredPrinterValidation)
        {
            var result = new InstallPreparationResult();
            // Only printers whose IppQueried flag is false are passed to the query callback.
            var unqueried = selectedPrinters.Where(p => !p.IppQueried).ToList();
            if (unqueried.Count > 0)
            {
                await queryIppCapabilitiesAsync(unqueried);
            }

            // Printers that already have either driver are not looked up. When the lookup returns
            // null or reports failure, nothing is applied, and the printer is refused below unless
            // it has gained a driver by then.
            foreach (var printer in selectedPrinters.Where(p => p.StandardDriver == null && p.CompatibilityDriver == null))
            {
                var dbResult = await _driverSearchService.SearchDriverAsync(printer.Manufacturer, printer.Model);
                if (dbResult != null && !dbResult.Value.DriverLookupFailed)
                {
                    // AutoInstallConfig is passed as a SimplePrinterConfig, or null when it is
                    // absent or of another type; the null-forgiving operator only quiets the
                    // nullable check.
                    applyPrinterConfiguration(printer, dbResult, (printer.AutoInstallConfig as SimplePrinterConfig)!);
                }
            }

            // With validation skipped, only the driver and option checks below can refuse a
            // printer.
            var validation = skipConfiguredPrinterValidation ? null : await _validationService.ValidatePrintersAsync(selectedPrinters);
            foreach (var printer in selectedPrinters)
            {
                string? reason = null;
                // Validation errors are keyed by IP, and a validation error takes precedence over
                // a missing-driver reason.
                if (validation != null && validation.Errors.TryGetValue(printer.IP, out var error))
                {
                    reason = error;
                }
                else if (printer.StandardDriver == null && printer.CompatibilityDriver == null)
                {
                    reason = printer.DriverLookupFailureMessage ?? "설치 가능한 드라이버가 없습니다.";
                }

                // Items are built only for printers that passed the checks; an empty list without
                // a reason means no paper size, colour or variant was chosen.
                var items = reason == null ? BuildInstallItems(printer) : new List<PrinterInstallItem>();
                if (reason == null && items.Count == 0)
                {
                    reason = "설치할 프린터 옵션이 선택되지 않았습니다.";
                }

                if (reason != null)
                {
                    result.FailedItems.Add($"{printer.IP} {printer.Manufacturer} {printer.Model}: {reason}");
                    result.ErrorReports.Add(new InstallErrorReportInfo { PrinterIp = printer.IP, Manufacturer = printer.Manufacturer, Model = printer.Model, Message = reason });
                    continue;
                }

                // Refused printers never enter AllInstallItems, so later stages do not see them.
                result.AllInstallItems[printer] = items;
            }

            return result;
        }

        /// <summary>
        /// Each item gets the first name free of the queues installed now and of the items named
        /// before it.
        /// </summary>
        public void RefreshInstallItemNamesAgainstCurrentPrinters(Dictionary<PrinterInfo, List<PrinterInstallItem>> allInstallItems)
        {
            // The async name lookup runs on the thread pool and is waited on synchronously,
            // blocking the caller until the installed names are known.
            var taken = Task.Run(_windowsPrinterService.GetInstalledPrinterNamesAsync).GetAwaiter().GetResult();
            foreach (var item in allInstallItems.Values.SelectMany(items => items))
            {
                // Adding each resolved name to taken makes later items avoid it too: two items
                // both named X get X, then whatever ResolveUniquePrinterName returns once X is
                // taken.
                item.PrinterName = _autoInstallConfigService.ResolveUniquePrinterName(item.PrinterName, taken);
                taken.Add(item.PrinterName);
            }
        }

        /// <summary>
        /// One queue per chosen paper size, colour and variant (simplex, duplex, rear tray), named
        /// "SYDATRA_" + printer name (else model) [+ " (ip)"] [+ " A3"] + " 흑백"/" 컬러" [+ " 양면"/
        /// " 후면급지"]; the fax queue when asked. A default printer's default queue is the first one
        /// matching its default option, else its first queue.
        /// </summary>
        private static List<PrinterInstallItem> BuildInstallItems(PrinterInfo printer)
        {
            // A stored printer name has the queue prefix removed before the prefix is added, so it
            // is not doubled; with no stored name, model M and IncludeIpInName off, baseName is
            // the prefix followed by M.
            var baseName = "SYDATRA_"
                + (string.IsNullOrWhiteSpace(printer.PrinterName) ? printer.Model : PrinterOptionHelper.RemoveSydatraQueuePrefix(printer.PrinterName))
                + (printer.IncludeIpInName ? $" ({printer.IP})" : string.Empty);
            var items = new List<PrinterInstallItem>();
            // Collects, in build order, items whose variant matches their colour group's default
            // option; only the first one is used.
            var defaults = new List<PrinterInstallItem>();

            void Add(string paper, PaperSizeOptions options, bool color, bool simplex, bool duplex, bool rearTray, DefaultOption defaultOption, bool useCompatibility)
            {
                // Each tuple is (chosen, matching default option, name suffix, duplex mode, input
                // tray); only the rear-tray variant sets a tray, and duplex uses long or short
                // edge from the paper options.
                var variants = new[]
                {
                    (simplex, DefaultOption.Simplex, string.Empty, "OneSided", (string?)null),
                    (duplex, DefaultOption.Duplex, " 양면", options.IsLongEdge ? "TwoSidedLongEdge" : "TwoSidedShortEdge", null),
                    (rearTray, DefaultOption.RearTray, " 후면급지", "OneSided", "ManualFeed")
                };
                // Every chosen variant becomes its own item; e.g. mono simplex and duplex on A4
                // give names ending " 흑백" and " 흑백 양면".
                foreach (var (chosen, option, suffix, duplexMode, tray) in variants.Where(v => v.Item1))
                {
                    // The requested driver kind is preferred, with the other as fallback.
                    // UseCompatibility is true only when compatibility was requested and a
                    // compatibility driver exists, so a fallback to the standard driver is
                    // installed as standard.
                    var item = new PrinterInstallItem
                    {
                        PrinterName = baseName + (paper == "A3" ? " A3" : string.Empty) + (color ? " 컬러" : " 흑백") + suffix,
                        PortName = $"SYDATRA_{printer.IP}",
                        IpAddress = printer.IP,
                        Driver = useCompatibility ? printer.CompatibilityDriver ?? printer.StandardDriver : printer.StandardDriver ?? printer.CompatibilityDriver,
                        UseCompatibility = useCompatibility && printer.CompatibilityDriver != null,
                        IsColor = color,
                        DuplexMode = duplexMode,
                        InputTray = tray,
                        PaperSize = paper
                    };
                    items.Add(item);
                    if (option == defaultOption)
                    {
                        defaults.Add(item);
                    }
                }
            }

            // A4 is built before A3, and mono before colour within each, which fixes both the item
            // order and which default candidate comes first.
            foreach (var (paper, options) in new[] { ("A4", printer.A4Options), ("A3", printer.A3Options) })
            {
                // A colour group needs both the printer-wide switch and the paper size's own
                // switch.
                if (printer.InstallMono && options.InstallMono)
                {
                    Add(paper, options, false, options.MonoSimplex, options.MonoDuplex, options.MonoRearTray, options.MonoDefault, options.UseMonoCompatibility);
                }

                if (printer.InstallColor && options.InstallColor)
                {
                    Add(paper, options, true, options.ColorSimplex, options.ColorDuplex, options.ColorRearTray, options.ColorDefault, options.UseColorCompatibility);
                }
            }

            // A default printer gets exactly one default queue: the first matching candidate, else
            // the first item. The fax item is added only after this point, so it never becomes the
            // default.
            if (printer.IsDefaultPrinter && items.Count > 0)
            {
                (defaults.FirstOrDefault() ?? items[0]).IsDefault = true;
            }

            if (printer.InstallFax && printer.CanInstallFax)
            {
                // The fax item carries no paper, colour or duplex settings and uses FaxDriver; if
                // that is null, preflight fails the item for lack of a driver.
                items.Add(new PrinterInstallItem
                {
                    PrinterName = baseName + " 팩스",
                    PortName = $"SYDATRA_{printer.IP}",
                    IpAddress = printer.IP,
                    Role = DriverRole.Fax,
                    Driver = printer.FaxDriver
                });
            }

            return items;
        }
    }
}
