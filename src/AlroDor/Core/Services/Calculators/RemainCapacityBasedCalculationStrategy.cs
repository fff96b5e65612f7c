using System;
using System.Collections.Generic;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// Method 31 strategy: the device reports the remaining toner and the cartridge's maximum
    /// capacity ("BlackTonerLevelMax"); the level is remaining / max in percent. The counter is the
    /// reported total.
    /// </summary>
    public class RemainCapacityBasedCalculationStrategy : ICounterCalculationStrategy
    {
        private readonly DirectCalculationStrategy _direct = new();

        public int CalculateCounter(Dictionary<string, int?> rawData) => _direct.CalculateCounter(rawData);

        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            if (!rawData.TryGetValue("BlackTonerLevel", out var remaining) || remaining is null or < 0)
                return null;
            // Without a positive capacity there is nothing to divide by.
            if (!rawData.TryGetValue("BlackTonerLevelMax", out var max) || max is null or <= 0)
                return null;
            return Math.Clamp((int)Math.Round(remaining.Value * 100.0 / max.Value), 0, 100);
        }
    }
}
