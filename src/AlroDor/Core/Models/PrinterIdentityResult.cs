/*
 * Nullable manufacturer, model and serial, with a separately set success flag.
 */
namespace AlroDor.Core.Models;

public sealed class PrinterIdentityResult
{
    public string? Manufacturer { get; set; }

    public string? Model { get; set; }

    public string? SerialNumber { get; set; }

    public bool IsSuccess { get; set; }
}
