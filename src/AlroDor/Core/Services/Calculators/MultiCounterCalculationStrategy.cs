/*
 * Totals five page counters and reports the lowest positive toner level among the four colors,
 * reading each entry from the raw data by a fixed key; a missing key or a null value counts as 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlroDor.Core.Services.Calculators
{
    public class MultiCounterCalculationStrategy : ICounterCalculationStrategy
    {
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            int bwCount = rawData.TryGetValue("BlackPrintCount", out var bw) ? bw ?? 0 : 0;
            int colorCount = rawData.TryGetValue("ColorPrintCount", out var color) ? color ?? 0 : 0;
            int faxCount = rawData.TryGetValue("FaxCount", out var fax) ? fax ?? 0 : 0;
            int copyCount = rawData.TryGetValue("CopyCount", out var copy) ? copy ?? 0 : 0;
            int scanCount = rawData.TryGetValue("ScanCount", out var scan) ? scan ?? 0 : 0;

            return bwCount + colorCount + faxCount + copyCount + scanCount;
        }

        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            int blackLevel = rawData.TryGetValue("BlackTonerLevel", out var black) ? black ?? 0 : 0;
            int cyanLevel = rawData.TryGetValue("CyanTonerLevel", out var cyan) ? cyan ?? 0 : 0;
            int magentaLevel = rawData.TryGetValue("MagentaTonerLevel", out var magenta) ? magenta ?? 0 : 0;
            int yellowLevel = rawData.TryGetValue("YellowTonerLevel", out var yellow) ? yellow ?? 0 : 0;

            // Keeping only values above 0 drops missing colors, an empty cartridge at 0 and the
            // negative status codes, so 40, 0, 15 and -2 give 15.
            var validLevels = new[] { blackLevel, cyanLevel, magentaLevel, yellowLevel }
                .Where(v => v > 0)
                .ToList();

            // Null when no color has a positive level.
            return validLevels.Any() ? validLevels.Min() : null;
        }
    }
}
