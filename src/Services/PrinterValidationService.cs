/*
 * Checks printer entries before installation in two ways: a quick check of the entry's own fields,
 * and a semi-automatic check that probes each device over the network. In the semi-automatic path,
 * each printer's address goes to the manual printer search service, and the manufacturer and model
 * it finds are compared with the entry's SimplePrinterConfig. Up to four devices are checked at
 * once, and results are gathered into validated printers or mismatches in input order. A separate
 * method fills in color, duplex and manual-feed flags from the driver search result, or from IPP
 * when that has none. The result classes hold these outcomes and format Korean summary text for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using SYDATRA.Models;

namespace SYDATRA.Services
{
    /// <summary>
    /// 프린터 설정 검증 서비스
    /// </summary>
    public class PrinterValidationService
    {
        /// <summary>
        /// Initial count of the semaphore in ValidateSemiAutoPrintersAsync. With ten printers, at
        /// most four device checks run at the same time and the rest wait for a free slot.
        /// </summary>
        private const int MaxConcurrentValidationCount = 4;
        /// <summary>
        /// Passed as the third argument to both ExecuteAsync calls in ValidatePrinterDeviceAsync.
        /// </summary>
        public const bool UseWalkSearchDuringValidation = true;

        private readonly IppPrinterService _ippService;
        private readonly DriverSearchService _driverSearchService;
        private readonly ManualPrinterSearchService _manualPrinterSearchService;
        /// <summary>
        /// When true, ValidatePrinterDeviceAsync reports success after the IP parse without
        /// contacting the device.
        /// </summary>
        private readonly bool _skipDeviceValidationInDebug;

        internal bool SkipDeviceValidationInDebug => _skipDeviceValidationInDebug;

        public PrinterValidationService(
            ManualPrinterSearchService? manualPrinterSearchService = null,
            DriverSearchService? driverSearchService = null,
            IppPrinterService? ippService = null,
            IDeviceWakeService? deviceWakeService = null,
            bool? skipDeviceValidationInDebug = null)
        {
            // An explicit flag wins. Otherwise skipping is on exactly when no manual search
            // service was supplied, so a default-constructed instance never probes real devices.
            _skipDeviceValidationInDebug = skipDeviceValidationInDebug ?? manualPrinterSearchService == null;
            _manualPrinterSearchService = manualPrinterSearchService ?? new ManualPrinterSearchService(null, null, null, null, null, null);
            _driverSearchService = driverSearchService ?? new DriverSearchService();
            _ippService = ippService ?? new IppPrinterService();
        }

        /// <summary>
        /// Checks only the fields already on each entry and makes no network calls. The returned
        /// task is already complete.
        /// </summary>
        public async Task<ValidationResult> ValidatePrintersAsync(List<PrinterInfo> printers)
        {
            var result = new ValidationResult();

            foreach (var printer in printers)
            {
                // A printer without manufacturer or model gets an error and is left out of
                // ValidPrinters.
                if (string.IsNullOrEmpty(printer.Manufacturer) || string.IsNullOrEmpty(printer.Model))
                {
                    result.AddError(printer.IP, "제조사 또는 모델 정보가 없습니다.");
                    continue;
                }

                // There is no continue after this error, so a printer with neither mono nor color
                // selected is recorded in Errors and still added to ValidPrinters.
                if (!printer.InstallMono && !printer.InstallColor)
                {
                    result.AddError(printer.IP, "흑백 또는 컬러 중 최소 하나는 선택해야 합니다.");
                }

                result.ValidPrinters.Add(printer);
            }

            // Wraps the synchronous result so the method keeps an asynchronous signature.
            return await Task.FromResult(result);
        }

        public async Task<SemiAutoValidationResult> ValidateSemiAutoPrintersAsync(
            List<PrinterInfo> printers,
            Action<string, string>? progressCallback = null,
            CancellationToken cancellationToken = default,
            bool skipDeviceValidation = false,
            PrinterSearchTimingOptions? timingOptions = null)
        {
            // The using declaration disposes the semaphore when the method returns. That happens
            // only after Task.WhenAll has finished, so no task still holds it.
            using var semaphore = new SemaphoreSlim(MaxConcurrentValidationCount);
            // One slot per input printer, filled by index so output order matches input order. A
            // null slot means either the printer has no SimplePrinterConfig or its task never
            // finished.
            var outcomes = new ValidationOutcome?[printers.Count];
            var validationTasks = new List<Task>(printers.Count);

            for (int index = 0; index < printers.Count; index++)
            {
                // A for loop's variable is shared across iterations, so each lambda needs its own
                // copy of the index. Without the copy, the lambdas could write to the wrong slot
                // or one past the end.
                var capturedIndex = index;
                var printer = printers[capturedIndex];

                validationTasks.Add(Task.Run(async () =>
                {
                    // If the token is cancelled while waiting, WaitAsync throws before the try
                    // block is entered. Release then does not run for a slot that was never
                    // acquired.
                    await semaphore.WaitAsync(cancellationToken);
                    try
                    {
                        outcomes[capturedIndex] = await ValidateSemiAutoPrinterAsync(
                            printer,
                            progressCallback,
                            cancellationToken,
                            skipDeviceValidation,
                            timingOptions);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }, cancellationToken));
            }

            try
            {
                // If every failed task was cancelled, awaiting WhenAll throws
                // OperationCanceledException, which is caught below. Any other exception from a
                // task propagates out of this method.
                await Task.WhenAll(validationTasks);
            }
            catch (OperationCanceledException)
            {
                // After cancellation, every slot still null becomes a timeout. This includes
                // printers without a SimplePrinterConfig, whose slot would otherwise stay null by
                // design.
                for (int i = 0; i < printers.Count; i++)
                {
                    if (outcomes[i] == null)
                    {
                        var printer = printers[i];
                        outcomes[i] = ValidationOutcome.Timeout(printer);
                    }
                }
            }

            var result = new SemiAutoValidationResult();
            // Outcomes are read in input order. Null slots, which remain only when nothing was
            // cancelled, are dropped from both lists.
            foreach (var outcome in outcomes)
            {
                if (outcome == null)
                {
                    continue;
                }

                if (outcome.ValidatedPrinter != null)
                {
                    result.ValidatedPrinters.Add(outcome.ValidatedPrinter);
                    continue;
                }

                // ExpectedInfo comes from the entry's config. ActualInfo is empty for unreachable
                // devices and filled for model mismatches.
                result.AddMismatch(
                    outcome.IpAddress,
                    outcome.Reason,
                    outcome.ExpectedInfo,
                    outcome.ActualInfo);
            }

            return result;
        }

        /// <summary>
        /// Returns null for printers whose AutoInstallConfig is not a SimplePrinterConfig, so they
        /// produce no outcome.
        /// </summary>
        private async Task<ValidationOutcome?> ValidateSemiAutoPrinterAsync(
            PrinterInfo printer,
            Action<string, string>? progressCallback,
            CancellationToken cancellationToken,
            bool skipDeviceValidation,
            PrinterSearchTimingOptions? timingOptions)
        {
            if (!(printer.AutoInstallConfig is SimplePrinterConfig config))
            {
                return null;
            }

            var validationResult = await ValidatePrinterDeviceAsync(
                printer,
                config,
                progressCallback,
                cancellationToken,
                skipDeviceValidation,
                timingOptions);

            // On success the validated printer is usually the PrinterInfo returned by the search,
            // not the input object. In skip mode it is the input printer itself.
            return validationResult.Success
                ? ValidationOutcome.Success(validationResult.ValidatedPrinter!)
                : ValidationOutcome.Mismatch(printer, validationResult.Reason, validationResult.ActualInfo);
        }

        /// <summary>
        /// The flow is: report progress, parse the IP, honour the skip flags, run the manual
        /// search, then compare the found device with the config. Failure messages are written to
        /// the input printer's StatusMessage.
        /// </summary>
        public async Task<PrinterDeviceValidationResult> ValidatePrinterDeviceAsync(
            PrinterInfo printer,
            SimplePrinterConfig? config,
            Action<string, string>? progressCallback = null,
            CancellationToken cancellationToken = default,
            bool skipDeviceValidation = false,
            PrinterSearchTimingOptions? timingOptions = null)
        {
            // When called from ValidateSemiAutoPrintersAsync, up to four pool threads may invoke
            // this callback at once.
            progressCallback?.Invoke(printer.IP, "프린터 연결 및 모델 정보 확인 중...");

            // IPAddress.TryParse returns false for null or empty text as well, so such entries
            // fail here.
            if (!IPAddress.TryParse(printer.IP, out var ipAddress))
            {
                printer.StatusMessage = "오류: 잘못된 IP 주소";
                return PrinterDeviceValidationResult.CreateFailure(
                    printer,
                    "잘못된 IP 주소 형식",
                    string.Empty,
                    config);
            }

            // The skip flags (the service's or the caller's) are checked after the IP parse, so a
            // malformed address still fails even in this mode; the printer is then reported as
            // validated with no driver result.
            if (_skipDeviceValidationInDebug || skipDeviceValidation)
            {
                printer.StatusMessage = "DEBUG 모드: 실장치 검증 생략";
                return PrinterDeviceValidationResult.CreateSuccess(
                    printer,
                    default(DbDriverSearchResult?));
            }

            try
            {
                // The overload without timing options is used when none are given.
                var searchResult = timingOptions == null
                    ? await _manualPrinterSearchService.ExecuteAsync(
                        ipAddress,
                        cancellationToken,
                        UseWalkSearchDuringValidation)
                    : await _manualPrinterSearchService.ExecuteAsync(
                        ipAddress,
                        cancellationToken,
                        UseWalkSearchDuringValidation,
                        timingOptions);
                // Success with no PrinterInfo is treated as not found. The reason shown prefers the
                // not-installable reason, then the error message, then a generic text.
                if (searchResult.Status != ManualPrinterSearchStatus.Success || searchResult.PrinterInfo == null)
                {
                    var failureReason = searchResult.NotInstallableReason
                        ?? searchResult.ErrorMessage
                        ?? "장치를 찾을 수 없음";
                    printer.StatusMessage = $"오류: {failureReason}";
                    return PrinterDeviceValidationResult.CreateFailure(
                        printer,
                        failureReason,
                        string.Empty,
                        config);
                }

                return CreateSuccessfulDeviceValidation(printer, config, searchResult);
            }
            catch (OperationCanceledException)
            {
                // Only cancellation becomes a timeout result. Other exceptions from the search
                // propagate to the caller.
                printer.StatusMessage = "오류: 검증 시간 초과";
                return PrinterDeviceValidationResult.CreateFailure(
                    printer,
                    "검증 시간 초과",
                    string.Empty,
                    config);
            }
        }

        /// <summary>
        /// IPP로 프린터 컬러/양면/MF 지원 여부 조회
        /// </summary>
        public async Task QueryIppCapabilitiesAsync(List<PrinterInfo> printers)
        {
            // Printers already marked as queried are skipped, so repeat calls touch only new
            // entries.
            var unqueried = printers.Where(p => !p.IppQueried).ToList();
            if (!unqueried.Any())
            {
                return;
            }

            // All unqueried printers are looked up in parallel, with no limit on how many run at
            // once.
            await Task.WhenAll(unqueried.Select(async printer =>
            {
                try
                {
                    var driverSearchResult = await _driverSearchService.SearchDriverAsync(
                        printer.Manufacturer,
                        printer.Model);
                    // When the driver database returns capabilities, IPP is not contacted. Any
                    // capability that is null is stored as false.
                    if (driverSearchResult?.Capabilities != null)
                    {
                        var caps = driverSearchResult.Value.Capabilities;
                        printer.SupportsColor = caps.SupportsColor ?? false;
                        printer.SupportsDuplex = caps.SupportsDuplex ?? false;
                        printer.SupportsManualFeed = caps.SupportsManualFeed ?? false;
                        printer.IppQueried = true;
                        return;
                    }

                    // IppQueried is set whether or not IPP answered, so an unavailable device is
                    // not asked again. Its support flags keep their earlier values.
                    var ippCaps = await _ippService.GetPrinterCapabilitiesAsync(printer.IP);
                    printer.IppQueried = true;
                    if (ippCaps.IsAvailable)
                    {
                        printer.SupportsColor = ippCaps.SupportsColor;
                        printer.SupportsDuplex = ippCaps.SupportsDuplex;
                        printer.SupportsManualFeed = ippCaps.SupportsManualFeed;
                    }
                }
                catch (Exception)
                {
                    // Any failure marks the printer as queried and leaves its flags as they were.
                    // Assignments happen only after both awaits, so no flag is partly updated.
                    printer.IppQueried = true;
                }
            }));
        }

        /// <summary>
        /// 검증된 장치 정보와 AutoInstallConfig의 제조사/모델이 일치하는지 확인한다.
        /// 제조사/모델은 정규화 후 대소문자 구분 없이 비교한다.
        /// </summary>
        private static PrinterDeviceValidationResult CreateSuccessfulDeviceValidation(
            PrinterInfo requestedPrinter,
            SimplePrinterConfig? config,
            ManualPrinterSearchResult searchResult)
        {
            // Not null here, because ValidatePrinterDeviceAsync returns a failure before calling
            // this method when PrinterInfo is null.
            var actualPrinter = searchResult.PrinterInfo!;
            // A null config skips the comparison and counts as a match. The semi-automatic path
            // always passes a non-null config.
            if (config != null && !IsExpectedPrinterMatch(config, actualPrinter))
            {
                // The status goes on the requested printer because the found printer is discarded
                // on mismatch.
                requestedPrinter.StatusMessage = "오류: 모델 불일치";
                return PrinterDeviceValidationResult.CreateFailure(
                    requestedPrinter,
                    "모델 불일치",
                    $"{actualPrinter.Manufacturer} {actualPrinter.Model}",
                    config);
            }

            // The found printer takes over the expected config, so callers keep install settings
            // on the object they receive.
            actualPrinter.AutoInstallConfig = config;
            actualPrinter.StatusMessage = "검증 완료";

            // A device that cannot install a scanner has both scanner-related install options
            // turned off.
            if (!actualPrinter.CanInstallScanner)
            {
                actualPrinter.InstallScanner = false;
                actualPrinter.InstallNaps2 = false;
            }

            return PrinterDeviceValidationResult.CreateSuccess(
                actualPrinter,
                searchResult.DriverSearchResult);
        }

        /// <summary>
        /// A blank expected value acts as a wildcard. For example, with manufacturer "" and model
        /// "X1" in the config, only the model is compared. Comparisons ignore case, so " ABC "
        /// matches "abc" after trimming.
        /// </summary>
        private static bool IsExpectedPrinterMatch(
            SimplePrinterConfig config,
            PrinterInfo actualPrinter)
        {
            var expectedManufacturer = NormalizeManufacturer(config.Manufacturer);
            var actualManufacturer = NormalizeManufacturer(actualPrinter.Manufacturer);
            var expectedModel = NormalizeModel(config.Model);
            var actualModel = NormalizeModel(actualPrinter.Model);

            if (!string.IsNullOrWhiteSpace(expectedManufacturer) &&
                !string.Equals(expectedManufacturer, actualManufacturer, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(expectedModel) &&
                !string.Equals(expectedModel, actualModel, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        private static string NormalizeManufacturer(string manufacturer)
        {
            // Null becomes empty, which IsExpectedPrinterMatch then treats as no constraint.
            return (manufacturer ?? string.Empty).Trim();
        }

        private static string NormalizeModel(string model)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return string.Empty;
            }

            // The same normalization is applied to the expected and the actual model, so both
            // sides are compared in one form.
            var normalized = DriverHelper.NormalizeModelNamePreservingCase(model);
            return normalized.Trim();
        }

        /// <summary>
        /// Per-printer result of the semi-automatic check. Either ValidatedPrinter is set, or
        /// Reason, ExpectedInfo and ActualInfo describe the failure.
        /// </summary>
        private sealed class ValidationOutcome
        {
            public PrinterInfo? ValidatedPrinter { get; private set; }
            public string IpAddress { get; private set; } = string.Empty;
            public string Reason { get; private set; } = string.Empty;
            public string ExpectedInfo { get; private set; } = string.Empty;
            public string ActualInfo { get; private set; } = string.Empty;

            public static ValidationOutcome Success(PrinterInfo printer)
                => new ValidationOutcome { IpAddress = printer.IP, ValidatedPrinter = printer };

            public static ValidationOutcome Mismatch(PrinterInfo printer, string reason, string actualInfo)
            {
                // ExpectedInfo is "Manufacturer Model" joined by one space, or empty when the
                // entry has no SimplePrinterConfig.
                var config = printer.AutoInstallConfig as SimplePrinterConfig;
                return new ValidationOutcome
                {
                    IpAddress = printer.IP,
                    Reason = reason,
                    ExpectedInfo = config == null ? string.Empty : $"{config.Manufacturer} {config.Model}",
                    ActualInfo = actualInfo,
                };
            }

            /// <summary>
            /// Used only for slots left empty after cancellation. ActualInfo stays empty, so the
            /// summary shows the reason layout.
            /// </summary>
            public static ValidationOutcome Timeout(PrinterInfo printer)
            {
                var config = printer.AutoInstallConfig as SimplePrinterConfig;
                return new ValidationOutcome
                {
                    IpAddress = printer.IP,
                    Reason = "검증 시간 초과",
                    ExpectedInfo = config == null ? string.Empty : $"{config.Manufacturer} {config.Model}",
                    ActualInfo = string.Empty,
                };
            }
        }
    }

    /// <summary>
    /// 검증 결과 클래스
    /// </summary>
    public class ValidationResult
    {
        public List<PrinterInfo> ValidPrinters { get; } = new();
        /// <summary>
        /// Keyed by IP, so at most one error is kept per address.
        /// </summary>
        public Dictionary<string, string> Errors { get; } = new();

        public bool HasErrors => Errors.Any();

        public void AddError(string printerIp, string errorMessage)
        {
            // The indexer overwrites. A second error for the same IP, or two entries sharing one
            // IP, keeps only the last message.
            Errors[printerIp] = errorMessage;
        }

        public string GetErrorSummary()
        {
            // Produces one "• ip: message" line per error. With no errors the result is an empty
            // string.
            return string.Join("\n", Errors.Select(e => $"• {e.Key}: {e.Value}"));
        }
    }

    public class SemiAutoValidationResult
    {
        public List<PrinterInfo> ValidatedPrinters { get; } = new();
        public List<MismatchInfo> Mismatches { get; } = new();
        
        public bool HasMismatches => Mismatches.Any();

        public void AddMismatch(string ip, string reason, string expected, string actual)
        {
            Mismatches.Add(new MismatchInfo 
            { 
                IpAddress = ip, 
                Reason = reason, 
                ExpectedInfo = expected, 
                ActualInfo = actual 
            });
        }

        public string GetMismatchSummary()
        {
            // The layout depends on ActualInfo. With device data, the configured and actual values
            // are shown and Reason is omitted. Without it, only the configured values and Reason
            // appear. Entries are separated by a blank line.
            return string.Join("\n\n", Mismatches.Select(m => 
                string.IsNullOrEmpty(m.ActualInfo) 
                    ? $"• {m.IpAddress} (설정: {m.ExpectedInfo})\n  → {m.Reason}"
                    : $"• {m.IpAddress} 정보 불일치\n  - 설정: {m.ExpectedInfo}\n  - 실제: {m.ActualInfo}"
            ));
        }
    }

    public class MismatchInfo
    {
        public string IpAddress { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string ExpectedInfo { get; set; } = string.Empty; // User Config
        public string ActualInfo { get; set; } = string.Empty;   // Real Device Info
    }

    /// <summary>
    /// Result of checking one device. CreateSuccess leaves Reason and ExpectedInfo empty, and
    /// CreateFailure leaves ValidatedPrinter null. Callers therefore read ValidatedPrinter only
    /// when Success is true.
    /// </summary>
    public sealed class PrinterDeviceValidationResult
    {
        public bool Success { get; private set; }
        public PrinterInfo? ValidatedPrinter { get; private set; }
        public string IpAddress { get; private set; } = string.Empty;
        public string Reason { get; private set; } = string.Empty;
        public DbDriverSearchResult? DriverSearchResult { get; private set; }
        public string ExpectedInfo { get; private set; } = string.Empty;
        public string ActualInfo { get; private set; } = string.Empty;

        public static PrinterDeviceValidationResult CreateSuccess(
            PrinterInfo printer,
            DbDriverSearchResult? driverSearchResult)
            => new PrinterDeviceValidationResult
            {
                Success = true,
                ValidatedPrinter = printer,
                IpAddress = printer.IP,
                DriverSearchResult = driverSearchResult,
            };

        /// <summary>
        /// ExpectedInfo uses the same "Manufacturer Model" format as ValidationOutcome. It is empty
        /// when config is null.
        /// </summary>
        public static PrinterDeviceValidationResult CreateFailure(
            PrinterInfo printer,
            string reason,
            string actualInfo,
            SimplePrinterConfig? config)
            => new PrinterDeviceValidationResult
            {
                Success = false,
                IpAddress = printer.IP,
                Reason = reason,
                ExpectedInfo = config == null ? string.Empty : $"{config.Manufacturer} {config.Model}",
                ActualInfo = actualInfo,
            };
    }
}
