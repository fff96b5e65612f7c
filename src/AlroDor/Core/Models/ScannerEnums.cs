/*
 * Two enums: a default option choice and a manual printer search outcome.
 */
namespace AlroDor.Core.Models;

public enum DefaultOption
{
    None,
    Simplex,
    Duplex,
    RearTray,
    HighQuality
}

public enum ManualPrinterSearchStatus
{
    Success,
    NotFound,
    Error
}
