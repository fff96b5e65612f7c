/*
 * Covers the static helpers that shape counter uploads. They build a record from counter data,
 * route records to the v2 or legacy batch path by schema version, and merge and normalise
 * per-batch server results into one result.
 */
using AlroDor.Core.Models;
using AlroDor.Core.Services;

namespace SYDATRA.Tests;

public class CounterUploadTests
{
    private static readonly PrinterCounterData Counters = new()
    {
        TotalPrintCount = 1500, BlackPrintCount = 1000, ColorPrintCount = 500, BlackTonerLevel = 80, IsSuccess = true
    };

    [Fact]
    public void CreateUploadData_VerifiedIdentityGoesV2_OtherwiseLegacy()
    {
        // A printer id of 42 gives a v2 record carrying that id; null in that position gives a
        // legacy record with PrinterId 0.
        var v2 = CounterUploadService.CreateUploadData(7, 42, true, "inst-1", 3, "SN1", "PC1", "Office", "127.0.0.9", Counters);
        var legacy = CounterUploadService.CreateUploadData(7, null, true, "inst-1", 3, "SN1", null, null, null, Counters);

        Assert.Equal("v2", v2.ClientSchemaVersion);
        Assert.Equal(42, v2.PrinterId);
        Assert.Equal(1500, v2.TotalPrintCount);
        Assert.Equal("legacy", legacy.ClientSchemaVersion);
        Assert.Equal(0, legacy.PrinterId);
        // A null computer name falls back to the machine name.
        Assert.Equal(Environment.MachineName, legacy.ComputerName);
        Assert.Throws<ArgumentNullException>(() => CounterUploadService.CreateUploadData(7, 42, true, "i", 3, null, null, null, null, null!));
    }

    [Fact]
    public void SplitByEndpoint_SendsLegacyToAliasPath()
    {
        var records = new[]
        {
            new CounterUploadDataDto { PrinterId = 1, ClientSchemaVersion = "V2" },
            new CounterUploadDataDto { PrinterId = 2 },
            new CounterUploadDataDto { PrinterId = 3, ClientSchemaVersion = "v2" }
        };

        // The schema version is matched without regard to case. A record with no version goes to
        // the legacy alias path, which differs from the path GetBatchPath(false) returns.
        var batches = CounterUploadService.SplitByEndpoint(records);

        Assert.Equal(2, batches.Count);
        Assert.Equal(new[] { 1, 3 }, batches.Single(b => b.RelativePath == CounterUploadRoutePolicy.V2BatchPath).DataList.Select(d => d.PrinterId));
        Assert.Equal(2, batches.Single(b => b.RelativePath == CounterUploadRoutePolicy.LegacyAliasBatchPath).DataList.Single().PrinterId);
        Assert.Equal(CounterUploadRoutePolicy.LegacyBatchPath, CounterUploadRoutePolicy.GetBatchPath(false));
    }

    [Fact]
    public void MergeBatchResults_SumsAndFailsOnRejection()
    {
        var merged = CounterUploadService.MergeBatchResults(new[]
        {
            new CounterUploadBatchResult { Success = true, Message = "ok", TotalProcessed = 3, RejectedRecords = 2, RejectionReasons = ["a"], RejectedPrinterIds = [5, 6] },
            new CounterUploadBatchResult { Success = true, TotalProcessed = 2, RejectedRecords = 1, RejectionReasons = ["a"], RejectedPrinterIds = [5] }
        });

        // Both batches report Success, but any rejected record makes the merged result fail.
        Assert.False(merged.Success);
        // Counts add up: 3 + 2 processed and 2 + 1 rejected. Printer ids are merged without
        // duplicates, while reasons are joined with " | " and keep repeats.
        Assert.Equal(5, merged.TotalProcessed);
        Assert.Equal(3, merged.RejectedRecords);
        Assert.Equal(new[] { 5, 6 }, merged.RejectedPrinterIds);
        Assert.Equal("ok (거부 3개, 실패 0개) - a | a", merged.Message);

        var result = CounterUploadService.ToCounterUploadResult(merged);
        Assert.Equal(merged.Message, result.Message);
        // UploadedCount is the processed total of 5, with the 3 rejected not subtracted.
        Assert.Equal(5, result.UploadedCount);
    }

    [Fact]
    public void MergeAndNormalize_EmptyAndNullInputs()
    {
        // No batches at all counts as success, while normalising a null result gives failure.
        Assert.True(CounterUploadService.MergeBatchResults(null).Success);
        Assert.False(CounterUploadService.NormalizeBatchResult(null!).Success);
        var serverFailure = CounterUploadService.NormalizeBatchResult(new CounterUploadBatchResult { Success = false, FailedRecords = 1 });
        // A failed result without a message gets the default failure text with its counts.
        Assert.Equal("카운터 업로드 실패 (거부 0개, 실패 1개)", serverFailure.Message);
    }
}
