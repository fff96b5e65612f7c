/*
 * Builds counter upload records, splits them into per-endpoint batches and folds server batch
 * results into one outcome. CreateUploadData asks CounterUploadRoutePolicy whether a record
 * qualifies for v2 and stores only that choice, as ClientSchemaVersion. SplitByEndpoint later
 * reads just that field to pick each batch's path. NormalizeBatchResult marks a result failed
 * whenever anything was rejected or failed. MergeBatchResults and ToCounterUploadResult both pass
 * through it, so one result can be normalized twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services;

public static class CounterUploadService
{
    /// <summary>
    /// Shortcut that builds the base DTO type. Callers that need a derived record type use the
    /// generic overload.
    /// </summary>
    public static CounterUploadDataDto CreateUploadData(
        int? memberId,
        int? printerId,
        bool isServerIdentityVerified,
        string? instanceId,
        int? siteId,
        string? serialNumber,
        string? computerName,
        string? name,
        string? ipAddress,
        PrinterCounterData counterData)
    {
        return CreateUploadData<CounterUploadDataDto>(
            memberId,
            printerId,
            isServerIdentityVerified,
            instanceId,
            siteId,
            serialNumber,
            computerName,
            name,
            ipAddress,
            counterData);
    }

    public static TData CreateUploadData<TData>(
        int? memberId,
        int? printerId,
        bool isServerIdentityVerified,
        string? instanceId,
        int? siteId,
        string? serialNumber,
        string? computerName,
        string? name,
        string? ipAddress,
        PrinterCounterData counterData)
        where TData : CounterUploadDataDto, new()
    {
        if (counterData == null)
        {
            throw new ArgumentNullException(nameof(counterData));
        }

        // The route is decided once here and kept only as the schema tag. SplitByEndpoint never
        // re-checks the ids, the identity flag or the instance id.
        var useV2 = CounterUploadRoutePolicy.ShouldUseV2(memberId, printerId, isServerIdentityVerified, instanceId);
        // A null printerId becomes 0, and a null name or address becomes an empty string. A blank
        // computerName falls back to this machine's name, while the serial number and instance id
        // stay null.
        return new TData
        {
            PrinterId = printerId.GetValueOrDefault(),
            MemberId = memberId,
            ClientSchemaVersion = CounterUploadRoutePolicy.GetSchemaVersion(useV2),
            SiteId = siteId,
            PrinterName = name ?? string.Empty,
            IpAddress = ipAddress ?? string.Empty,
            ComputerName = string.IsNullOrWhiteSpace(computerName) ? Environment.MachineName : computerName,
            SerialNumber = serialNumber,
            InstanceId = instanceId,
            TotalPrintCount = counterData.TotalPrintCount,
            BlackPrintCount = counterData.BlackPrintCount,
            ColorPrintCount = counterData.ColorPrintCount,
            BlackTonerLevel = counterData.BlackTonerLevel,
            CyanTonerLevel = counterData.CyanTonerLevel,
            MagentaTonerLevel = counterData.MagentaTonerLevel,
            YellowTonerLevel = counterData.YellowTonerLevel,
            DeviceStatus = counterData.DeviceStatus,
            CollectedAt = counterData.CollectedAt,
            OidVerificationData = counterData.OidVerificationData,
            IsSuccess = counterData.IsSuccess
        };
    }

    /// <summary>
    /// Groups records by a case-insensitive match of the schema tag against the v2 value, giving at
    /// most two batches. Records tagged "V2" go to the v2 path; any other tag, including null or an
    /// unknown value, goes to the legacy alias path. Batches follow the order in which each group
    /// first appears in the input.
    /// </summary>
    public static IReadOnlyList<CounterUploadEndpointBatch<TData>> SplitByEndpoint<TData>(IEnumerable<TData> dataList)
        where TData : CounterUploadDataDto
    {
        if (dataList == null)
        {
            throw new ArgumentNullException(nameof(dataList));
        }

        return dataList
            .GroupBy(d => string.Equals(d.ClientSchemaVersion, CounterUploadRoutePolicy.V2SchemaVersion, StringComparison.OrdinalIgnoreCase))
            .Select(g => new CounterUploadEndpointBatch<TData>(
                g.Key
                    ? CounterUploadRoutePolicy.V2BatchPath
                    : CounterUploadRoutePolicy.LegacyAliasBatchPath,
                g.ToList()))
            .ToList();
    }

    /// <summary>
    /// Changes and returns the same instance it was given. A null response becomes a new failed
    /// result.
    /// </summary>
    public static CounterUploadBatchResult NormalizeBatchResult(CounterUploadBatchResult result)
    {
        if (result == null)
        {
            return new CounterUploadBatchResult
            {
                Success = false,
                Message = "카운터 업로드 응답이 비어 있습니다."
            };
        }

        // Example: Success true, RejectedRecords 2, Message "OK" and one reason "x" becomes
        // Success false. The Message becomes "OK", then the two counts in parentheses, then " -
        // x".
        if (result.RejectedRecords > 0 || result.FailedRecords > 0 || !result.Success)
        {
            result.Success = false;
            // The parenthesized marker written by BuildCounterUploadFailureMessage shows the
            // message was already built. Checking for it stops a second normalization from
            // appending the counts again.
            if (result.Message?.Contains("(거부 ") != true)
            {
                result.Message = BuildCounterUploadFailureMessage(result);
            }
        }

        return result;
    }

    public static CounterUploadBatchResult MergeBatchResults(IEnumerable<CounterUploadBatchResult>? results)
    {
        // The input is enumerated once into a list, because several aggregates below read it.
        var materialized = results?.ToList() ?? new List<CounterUploadBatchResult>();
        // Null or empty input counts as success with nothing sent, so having no data is not
        // reported as a failure.
        if (materialized.Count == 0)
        {
            return new CounterUploadBatchResult
            {
                Success = true,
                Message = "전송할 데이터 없음"
            };
        }

        // Example: {Success true, TotalProcessed 3} and {Success true, FailedRecords 1, Message
        // "err"} merge to TotalProcessed 3 and FailedRecords 1. Success starts true, but
        // normalization turns it false and rebuilds the message from "err". Rejected printer ids
        // are de-duplicated; rejection reasons are not.
        return NormalizeBatchResult(new CounterUploadBatchResult
        {
            Success = materialized.All(r => r.Success),
            Message = string.Join(" | ", materialized.Select(r => r.Message).Where(m => !string.IsNullOrWhiteSpace(m))),
            TotalProcessed = materialized.Sum(r => r.TotalProcessed),
            NewRecords = materialized.Sum(r => r.NewRecords),
            UpdatedRecords = materialized.Sum(r => r.UpdatedRecords),
            RejectedRecords = materialized.Sum(r => r.RejectedRecords),
            FailedRecords = materialized.Sum(r => r.FailedRecords),
            RejectionReasons = materialized.SelectMany(r => r.RejectionReasons ?? new List<string>()).ToList(),
            RejectedPrinterIds = materialized.SelectMany(r => r.RejectedPrinterIds ?? new List<int>()).Distinct().ToList()
        });
    }

    /// <summary>
    /// Normalizes first, so a null batch result becomes a failed upload result. UploadedCount is
    /// taken from TotalProcessed.
    /// </summary>
    public static CounterUploadResult ToCounterUploadResult(CounterUploadBatchResult result)
    {
        result = NormalizeBatchResult(result);

        return new CounterUploadResult
        {
            Success = result.Success,
            UploadedCount = result.TotalProcessed,
            Message = result.Message,
            RejectedRecords = result.RejectedRecords,
            FailedRecords = result.FailedRecords,
            RejectionReasons = result.RejectionReasons,
            RejectedPrinterIds = result.RejectedPrinterIds
        };
    }

    /// <summary>
    /// Falls back to a default text when there is no message. Reasons are appended after " - ",
    /// joined by " | ", and only when the list is non-empty.
    /// </summary>
    private static string BuildCounterUploadFailureMessage(CounterUploadBatchResult batchResult)
    {
        var baseMessage = batchResult.Message ?? "카운터 업로드 실패";
        var reasons = batchResult.RejectionReasons != null && batchResult.RejectionReasons.Count > 0
            ? $" - {string.Join(" | ", batchResult.RejectionReasons)}"
            : string.Empty;

        return $"{baseMessage} (거부 {batchResult.RejectedRecords}개, 실패 {batchResult.FailedRecords}개){reasons}";
    }
}

/// <summary>
/// Pairs a relative API path with the records to post there. The list is stored as given, not
/// copied.
/// </summary>
public sealed class CounterUploadEndpointBatch<TData>
    where TData : CounterUploadDataDto
{
    public CounterUploadEndpointBatch(string relativePath, List<TData> dataList)
    {
        RelativePath = relativePath;
        DataList = dataList;
    }

    public string RelativePath { get; }

    public List<TData> DataList { get; }
}

public class CounterUploadDataDto
{
    public int PrinterId { get; set; }
    public string PrinterName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public int? MemberId { get; set; }
    public int? SiteId { get; set; }
    public string? SerialNumber { get; set; }
    public string? InstanceId { get; set; }
    public string? ComputerName { get; set; }
    public int? TotalPrintCount { get; set; }
    public int? BlackPrintCount { get; set; }
    public int? ColorPrintCount { get; set; }
    public int? BlackTonerLevel { get; set; }
    public int? CyanTonerLevel { get; set; }
    public int? MagentaTonerLevel { get; set; }
    public int? YellowTonerLevel { get; set; }
    public string? DeviceStatus { get; set; }
    public DateTime CollectedAt { get; set; }
    public List<OidVerificationData>? OidVerificationData { get; set; }
    public bool IsSuccess { get; set; }
    /// <summary>
    /// Defaults to the legacy tag, so a DTO built without CreateUploadData goes to the legacy alias
    /// path in SplitByEndpoint.
    /// </summary>
    public string ClientSchemaVersion { get; set; } = CounterUploadRoutePolicy.LegacySchemaVersion;
}

/// <summary>
/// Success alone is not final: NormalizeBatchResult clears it whenever RejectedRecords or
/// FailedRecords is above zero.
/// </summary>
public class CounterUploadBatchResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int TotalProcessed { get; set; }
    public int NewRecords { get; set; }
    public int UpdatedRecords { get; set; }

    // 서버 거부 데이터
    public int RejectedRecords { get; set; }

    // 시스템 오류
    public int FailedRecords { get; set; }

    // 거부 사유
    public List<string>? RejectionReasons { get; set; }

    // 거부된 프린터 ID 목록
    public List<int>? RejectedPrinterIds { get; set; }
}
