/*
 * Looks up printer drivers for a manufacturer and model in a remote catalog over HTTP and maps the
 * JSON answer into a DbDriverSearchResult. The search has three outcomes: a result with
 * DriverLookupFailed set when the server cannot be reached or answers badly, null when the server
 * answers but offers nothing, and a filled result otherwise. Each returned driver goes to the
 * standard, compatibility or scanner slot by its match type. A separate fax driver gets its own
 * slot, and install profiles are mapped alongside. Both calls share one HttpClient, built here or
 * injected.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services;

/// <summary>
/// 드라이버 검색 서비스 (API 통신)
/// </summary>
public class DriverSearchService : IDriverCatalogClient
{
    /// <summary>
    /// Shared by both requests. Request paths start with '/', so they resolve against the host root
    /// and any path segment in the base address is dropped.
    /// </summary>
    private readonly HttpClient _httpClient;
    private const string API_BASE_URL = "https://driver-catalog.example";
    /// <summary>
    /// Returned through CreateDriverLookupFailureResult on each lookup failure path in
    /// SearchDriverAsync.
    /// </summary>
    private const string DriverLookupFailureMessage = "서버와 통신이 원활하지 않습니다.";

    public DriverSearchService()
    {
        var handler = new HttpClientHandler();
        // Adds a trailing slash only when it is missing, so the base address ends with a slash.
        var normalizedBaseUrl = API_BASE_URL.EndsWith("/") ? API_BASE_URL : $"{API_BASE_URL}/";
        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(normalizedBaseUrl)
        };
        // A timeout surfaces as an OperationCanceledException while the caller's token is not
        // cancelled. SearchDriverAsync turns that into a lookup failure result.
        _httpClient.Timeout = TimeSpan.FromSeconds(8);
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("curl/8.16.0");
        _httpClient.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // Without the 100-continue handshake, the POST in ReportScannerWsdAsync sends its body
        // with the headers instead of waiting for an interim reply.
        _httpClient.DefaultRequestHeaders.ExpectContinue = false;
    }

    /// <summary>
    /// The injected client is used as given: no timeout, headers or base address are applied here.
    /// Without a base address, the relative request paths make the calls throw, which the search
    /// reports as a lookup failure.
    /// </summary>
    public DriverSearchService(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// 제조사와 모델명으로 드라이버 검색
    /// </summary>
    public virtual async Task<DbDriverSearchResult?> SearchDriverAsync(
        string manufacturer,
        string model,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // 클라이언트는 단순히 서버 응답의 RegistryConfigs를 사용하기만 하면 됨
            var requestUri = $"/api/v2/DriverApi/search?manufacturer={Uri.EscapeDataString(manufacturer)}&model={Uri.EscapeDataString(model)}";
            // Both values are escaped so that spaces or '&' in a name stay inside their query
            // parameter. A null manufacturer or model throws here and ends in the general catch as
            // a lookup failure.
            using var response = await _httpClient.GetAsync(requestUri, cancellationToken);
            
            // Any non-success status counts as a lookup failure, not as "no driver".
            if (!response.IsSuccessStatusCode)
            {
                return CreateDriverLookupFailureResult();
            }

            var content = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching lets JSON property names fill these DTOs whatever their
            // letter case. Malformed JSON throws and becomes a lookup failure; a literal null body
            // gives null and is handled just below.
            var apiResponse = JsonSerializer.Deserialize<SearchApiResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (apiResponse == null)
            {
                return CreateDriverLookupFailureResult();
            }

            var hasDrivers = apiResponse.Drivers != null && apiResponse.Drivers.Count > 0;
            var hasInstallProfiles = apiResponse.InstallProfiles != null && apiResponse.InstallProfiles.Count > 0;
            var hasFaxDriver = apiResponse.FaxDriver != null;
            // An answer with Success false, or with no drivers, no install profiles and no fax
            // driver, returns null. The server was reached but has nothing for this model, which
            // callers can tell apart from DriverLookupFailed.
            if (!apiResponse.Success || (!hasDrivers && !hasInstallProfiles && !hasFaxDriver))
            {
                return null;
            }

            // Either compatibility flag from the server marks compatibility as missing. The
            // top-level printer type and eSCL values are used first, and the driver loop only
            // fills those left empty.
            var result = new DbDriverSearchResult
            {
                CompatibilityMissing = apiResponse.CompatibilityMissing || apiResponse.CompatibilityProfileMissing,
                PrinterTypeId = apiResponse.PrinterTypeId,
                PrinterTypeName = apiResponse.PrinterTypeName,
                SupportsEscl = apiResponse.SupportsEscl,
                DriverInstallProfiles = MapInstallProfiles(apiResponse.InstallProfiles, model)
            };

            foreach (var dto in apiResponse.Drivers ?? new List<DriverResultDto>())
            {
                // Example: with a null top-level PrinterTypeId, a first driver with 3 and a second
                // with 5, the result is 3. Only the first driver with a value fills the gap.
                if (!result.PrinterTypeId.HasValue && dto.PrinterTypeId.HasValue)
                {
                    result.PrinterTypeId = dto.PrinterTypeId;
                }

                if (string.IsNullOrWhiteSpace(result.PrinterTypeName) && !string.IsNullOrWhiteSpace(dto.PrinterTypeName))
                {
                    result.PrinterTypeName = dto.PrinterTypeName;
                }

                if (!result.SupportsEscl.HasValue && dto.SupportsEscl.HasValue)
                {
                    result.SupportsEscl = dto.SupportsEscl;
                }

                var driverInfo = new DbDriverInfo
                {
                    DriverId = dto.DriverId,
                    PrimaryModelName = dto.PrimaryModelName ?? model,
                    FileName = dto.FileName ?? string.Empty,
                    InfDriverName = dto.InfDriverName,
                    Version = dto.Version,
                    Architecture = dto.Architecture,
                    MatchType = dto.MatchType ?? "Unknown",
                    IsCompatibility = dto.IsCompatibility ?? false,
                    CompatibleTargetModel = dto.CompatibleTargetModel,
                    TargetInfFile = dto.TargetInfFile,
                    TargetInfPath = dto.TargetInfPath,
                    ArchiveSha256 = dto.ArchiveSha256,
                    ScannerHardwareId = dto.ScannerHardwareId,
                    RegistryConfigs = dto.RegistryConfigs,
                    ExecutablePolicies = dto.ExecutablePolicies ?? new(),
                    Capabilities = dto.Capabilities != null ? new DbDriverCapabilities
                    {
                        SupportsA3 = dto.Capabilities.SupportsA3,
                        SupportsColor = dto.Capabilities.SupportsColor,
                        SupportsDuplex = dto.Capabilities.SupportsDuplex,
                        SupportsFax = dto.Capabilities.SupportsFax,
                        SupportsWifi = dto.Capabilities.SupportsWifi,
                        SupportsScanner = dto.Capabilities.SupportsScanner,
                        SupportsManualFeed = dto.Capabilities.SupportsManualFeed,
                        PrinterMethod = dto.Capabilities.PrinterMethod
                    } : null
                };

                // Drivers are sorted by exact, case-sensitive string match, and the compatibility
                // flag wins over any match type. A null or unrecognized match type lands in the
                // standard slot. When several drivers fall into one slot, the last in the response
                // replaces the earlier ones.
                if (dto.IsCompatibility == true || dto.MatchType == "CompatibilityModelMapping")
                {
                    result.CompatibilityDriver = driverInfo;
                }
                else if (dto.MatchType == "ScannerMapping")
                {
                    result.ScannerDriver = driverInfo;
                }
                else
                {
                    result.StandardDriver = driverInfo;
                }
            }

            // Taken from the standard driver whenever that slot is filled, even if its
            // capabilities are null; otherwise from the compatibility driver. The scanner driver's
            // capabilities are never used.
            result.Capabilities = (result.StandardDriver ?? result.CompatibilityDriver)?.Capabilities;

            if (apiResponse.FaxDriver != null)
            {
                // 팩스 드라이버 DTO을 DbDriverInfo로 변환
                var faxDto = apiResponse.FaxDriver;
                // The fax driver always reports SupportsFax true, even when the server sent false.
                // When no capabilities are sent, a set holding only that flag is created. A
                // missing match type defaults to FaxMapping.
                var faxDriverInfo = new DbDriverInfo
                {
                    DriverId = faxDto.DriverId,
                    PrimaryModelName = faxDto.PrimaryModelName ?? model,
                    DisplayName = faxDto.DisplayName,
                    FileName = faxDto.FileName ?? string.Empty,
                    InfDriverName = faxDto.InfDriverName,
                    Version = faxDto.Version,
                    Architecture = faxDto.Architecture,
                    MatchType = faxDto.MatchType ?? "FaxMapping",
                    IsCompatibility = faxDto.IsCompatibility ?? false,
                    CompatibleTargetModel = faxDto.CompatibleTargetModel,
                    TargetInfFile = faxDto.TargetInfFile,
                    TargetInfPath = faxDto.TargetInfPath,
                    ArchiveSha256 = faxDto.ArchiveSha256,
                    RegistryConfigs = faxDto.RegistryConfigs,
                    ExecutablePolicies = faxDto.ExecutablePolicies ?? new(),
                    DriverRole = DriverRole.Fax,
                    Capabilities = faxDto.Capabilities != null ? new DbDriverCapabilities
                    {
                        SupportsA3 = faxDto.Capabilities.SupportsA3,
                        SupportsColor = faxDto.Capabilities.SupportsColor,
                        SupportsDuplex = faxDto.Capabilities.SupportsDuplex,
                        SupportsFax = true, 
                        SupportsWifi = faxDto.Capabilities.SupportsWifi,
                        SupportsScanner = faxDto.Capabilities.SupportsScanner,
                        SupportsManualFeed = faxDto.Capabilities.SupportsManualFeed,
                        PrinterMethod = faxDto.Capabilities.PrinterMethod
                    } : new DbDriverCapabilities { SupportsFax = true }
                };
                
                // 팩스 드라이버는 별도의 FaxDriver 속성에 할당
                result.FaxDriver = faxDriverInfo;
            }

            return result;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when the operation was cancelled but not by the caller, as with the
            // HttpClient timeout, so it counts as a lookup failure.
            return CreateDriverLookupFailureResult();
        }
        catch (OperationCanceledException)
        {
            // The caller's own cancellation is passed on instead of being reported as a failure.
            throw;
        }
        catch (Exception)
        {
            // Network errors, JSON errors and anything else unexpected end as a lookup failure
            // rather than an exception.
            return CreateDriverLookupFailureResult();
        }
    }

    /// <summary>
    /// Tells the catalog server the WSD identity of a model's scanner (hardware id and device
    /// UUID), so it can map the scanner driver. Best effort: an unreachable or failing server is
    /// ignored; only the caller's cancellation is thrown.
    /// </summary>
    public virtual async Task ReportScannerWsdAsync(
        string manufacturer,
        string model,
        string hardwareId,
        string uuid,
        string ip,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Serialized with default options, so the JSON property names are exactly these
            // variable names.
            var report = new { manufacturer, model, hardwareId, uuid, ip };
            using var content = new StringContent(JsonSerializer.Serialize(report), System.Text.Encoding.UTF8, "application/json");
            // The response is disposed unread and its status code is not checked, so an error
            // status passes without notice.
            using var response = await _httpClient.PostAsync("/api/v2/DriverApi/scanner-wsd", content, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter lets only the caller's cancellation escape; a timeout fails the filter
            // and falls to the catch below.
            throw;
        }
        catch (Exception)
        {
            // 보고 실패는 검색 흐름을 막지 않는다.
        }
    }

    /// <summary>
    /// Carries no drivers, only the failure flag and the fixed message, so callers can show why the
    /// lookup did not complete.
    /// </summary>
    private static DbDriverSearchResult CreateDriverLookupFailureResult()
    {
        return new DbDriverSearchResult
        {
            DriverLookupFailed = true,
            DriverLookupFailureMessage = DriverLookupFailureMessage
        };
    }

    /// <summary>
    /// Returns an empty list for null input, never null, so DriverInstallProfiles is always set.
    /// Profiles keep their server order, including unsupported ones.
    /// </summary>
    private static List<DriverInstallProfile> MapInstallProfiles(
        List<DriverInstallProfileDto>? profiles,
        string fallbackModel)
    {
        var result = new List<DriverInstallProfile>();
        if (profiles == null)
        {
            return result;
        }

        foreach (var dto in profiles)
        {
            // A profile without a file name gets a null Driver. Otherwise the model name falls
            // back from PrimaryModelName to ReferenceModelName to the searched model: null, "A"
            // and "B" give "A". MatchedModel skips PrimaryModelName and also gives "A".
            result.Add(new DriverInstallProfile
            {
                PaperSize = dto.PaperSize ?? string.Empty,
                ColorMode = dto.ColorMode ?? string.Empty,
                ReferenceModelId = dto.ReferenceModelId,
                ReferenceModelName = dto.ReferenceModelName,
                IsSupported = dto.IsSupported,
                Driver = string.IsNullOrWhiteSpace(dto.FileName)
                    ? null
                    : new DriverSearchResult
                    {
                        DriverId = dto.DriverId,
                        PrimaryModelName = dto.PrimaryModelName ?? dto.ReferenceModelName ?? fallbackModel,
                        FileName = dto.FileName ?? string.Empty,
                        InfDriverName = dto.InfDriverName,
                        Version = dto.Version,
                        Architecture = dto.Architecture,
                        MatchedModel = dto.ReferenceModelName ?? fallbackModel,
                        MatchType = "InstallProfile",
                        IsCompatibility = false,
                        CompatibleTargetModel = dto.CompatibleTargetModel,
                        TargetInfFile = dto.TargetInfFile,
                        TargetInfPath = dto.TargetInfPath,
                        RegistryConfigs = dto.RegistryConfigs,
                        ExecutablePolicies = dto.ExecutablePolicies ?? new()
                    }
            });
        }

        return result;
    }

    /// <summary>
    /// Shapes of the search response. Properties missing from the JSON keep their defaults: false
    /// for plain booleans and null for nullable ones.
    /// </summary>
    private class SearchApiResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public bool CompatibilityMissing { get; set; }
        public bool CompatibilityProfileMissing { get; set; }
        public int? PrinterTypeId { get; set; }
        public string? PrinterTypeName { get; set; }
        public bool? SupportsEscl { get; set; }
        public List<DriverResultDto>? Drivers { get; set; }
        public DriverResultDto? FaxDriver { get; set; }
        public List<DriverInstallProfileDto>? InstallProfiles { get; set; }
    }

    private class DriverInstallProfileDto
    {
        public string? PaperSize { get; set; }
        public string? ColorMode { get; set; }
        public int? ReferenceModelId { get; set; }
        public string? ReferenceModelName { get; set; }
        public int DriverId { get; set; }
        public string? PrimaryModelName { get; set; }
        public string? FileName { get; set; }
        public string? InfDriverName { get; set; }
        public string? Version { get; set; }
        public string? Architecture { get; set; }
        public string? TargetInfFile { get; set; }
        public string? TargetInfPath { get; set; }
        public string? CompatibleTargetModel { get; set; }
        public string? RegistryConfigs { get; set; }
        /// <summary>
        /// Defaults to true, so a profile whose JSON omits this flag counts as supported.
        /// </summary>
        public bool IsSupported { get; set; } = true;
        public List<DriverExecutablePolicyDto>? ExecutablePolicies { get; set; }
    }

    private class DriverResultDto
    {
        public int DriverId { get; set; }
        public string? PrimaryModelName { get; set; }
        public string? DisplayName { get; set; }
        public string? FileName { get; set; }
        public string? InfDriverName { get; set; }
        public string? Version { get; set; }
        public string? Architecture { get; set; }
        public string? MatchType { get; set; }
        /// <summary>
        /// Nullable so a missing flag can be told apart from false; the mapping treats missing as
        /// false.
        /// </summary>
        public bool? IsCompatibility { get; set; }
        public string? CompatibleTargetModel { get; set; }
        public string? TargetInfFile { get; set; }
        public string? TargetInfPath { get; set; }
        public string? ArchiveSha256 { get; set; }
        public string? ScannerHardwareId { get; set; }
        public string? RegistryConfigs { get; set; }
        public int? PrinterTypeId { get; set; }
        public string? PrinterTypeName { get; set; }
        public bool? SupportsEscl { get; set; }
        public List<DriverExecutablePolicyDto>? ExecutablePolicies { get; set; }
        public DriverCapabilitiesDto? Capabilities { get; set; }
    }

    private class DriverCapabilitiesDto
    {
        public bool? SupportsA3 { get; set; }
        public bool? SupportsColor { get; set; }
        public bool? SupportsDuplex { get; set; }
        public bool? SupportsFax { get; set; }
        public bool? SupportsWifi { get; set; }
        public bool? SupportsScanner { get; set; }
        public bool? SupportsManualFeed { get; set; }
        /// <summary>
        /// Not nullable, so a missing value arrives as 0.
        /// </summary>
        public int PrinterMethod { get; set; }
    }
}
