using System.Collections.Generic;
using SYDATRA.ViewModels;

namespace SYDATRA.Services
{
    /// <summary>
    /// What a printer reported over IPP. IsAvailable is false when no endpoint answered.
    /// </summary>
    public class IppPrinterCapabilities
    {
        public bool IsAvailable { get; set; }
        public string? ModelName { get; set; }
        public bool SupportsColor { get; set; }
        public bool SupportsDuplex { get; set; }
        public bool SupportsManualFeed { get; set; }
        public bool SupportsA3 { get; set; }
        public bool SupportsA4 { get; set; }
        public bool SupportsHighQuality { get; set; }
        public List<string> SupportedTrays { get; set; } = new();
        public List<string> SupportedMediaSizes { get; set; } = new();
        /// <summary>A PrinterMethodType code; Unknown until the printer tells.</summary>
        public int PrinterMethod { get; set; } = PrinterMethodType.Unknown;
    }
}
