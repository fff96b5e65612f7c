using System.Collections.Generic;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// Method 2 strategy: the total is the black count plus the colour count; the toner value is
    /// the black level.
    /// </summary>
    public class ColorAggregateCalculationStrategy : ICounterCalculationStrategy
    {
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            // A missing key and a null reading both count as 0.
            int bwCount = rawData.TryGetValue("BlackPrintCount", out var bw) ? bw ?? 0 : 0;
            int colorCount = rawData.TryGetValue("ColorPrintCount", out var color) ? color ?? 0 : 0;
            return bwCount + colorCount;
        }

        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            return rawData.TryGetValue("BlackTonerLevel", out var black) ? black : null;
        }
    }
}
