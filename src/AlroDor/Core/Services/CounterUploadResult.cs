using System.Collections.Generic;

namespace AlroDor.Core.Services;

/// <summary>
/// Outcome of a counter upload, as shown to the user.
/// </summary>
public class CounterUploadResult
{
    public bool Success { get; set; }
    public int UploadedCount { get; set; }
    public string? Message { get; set; }
    public int RejectedRecords { get; set; }
    public int FailedRecords { get; set; }
    public List<string>? RejectionReasons { get; set; }
    public List<int>? RejectedPrinterIds { get; set; }
}
