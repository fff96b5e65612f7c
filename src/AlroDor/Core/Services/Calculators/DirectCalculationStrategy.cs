using System.Collections.Generic;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// Method 1 strategy: the device reports its total page count and black toner level directly
    /// over SNMP, so both are taken as read.
    /// </summary>
    public class DirectCalculationStrategy : ICounterCalculationStrategy
    {
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            // Devices without a total counter fall back to the black count.
            if (rawData.TryGetValue("TotalPages", out var total) && total.HasValue)
                return total.Value;
            return rawData.TryGetValue("BlackPrintCount", out var black) ? black ?? 0 : 0;
        }

        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            return rawData.TryGetValue("BlackTonerLevel", out var black) ? black : null;
        }
    }
}
