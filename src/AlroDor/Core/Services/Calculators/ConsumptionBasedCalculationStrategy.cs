using System;
using System.Collections.Generic;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// Method 3 strategy: the device reports how much toner has been consumed (percent used), so
    /// the level left is 100 minus that reading. The counter is the reported total.
    /// </summary>
    public class ConsumptionBasedCalculationStrategy : ICounterCalculationStrategy
    {
        private readonly DirectCalculationStrategy _direct = new();

        public int CalculateCounter(Dictionary<string, int?> rawData) => _direct.CalculateCounter(rawData);

        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            // Negative readings are SNMP status codes, not consumption, and give no level.
            if (!rawData.TryGetValue("BlackTonerLevel", out var used) || used is null or < 0)
                return null;
            return Math.Clamp(100 - used.Value, 0, 100);
        }
    }
}
