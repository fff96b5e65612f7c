/*
 * Turns raw SNMP values into counter and toner results. Calculate picks a counter strategy by
 * method id from a registry built in the constructor, falling back to the direct strategy, and
 * copies the cyan, magenta and yellow levels straight from the raw data. CalculateToner works on
 * its own: for each color whose level OID is configured it looks up the level and an optional max
 * by OID string and converts them by the toner method id, which follows a separate numbering from
 * the counter strategies.
 */
using System;
using System.Collections.Generic;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// 프린터 데이터 계산 엔진
    /// </summary>
    public class PrinterDataCalculationEngine
    {
        /// <summary>
        /// Keyed by counter method id; id 5 never comes from here because Calculate builds a
        /// custom-formula strategy for it on every call.
        /// </summary>
        private readonly Dictionary<int, ICounterCalculationStrategy> _strategies;

        public PrinterDataCalculationEngine()
        {
            _strategies = new Dictionary<int, ICounterCalculationStrategy>
            {
                { 1, new DirectCalculationStrategy() },           // 방법 1: SNMP 직접 값
                { 2, new ColorAggregateCalculationStrategy() },     // 방법 2: 컬러 합산
                { 3, new ConsumptionBasedCalculationStrategy() },  // 방법 3: 소모량 기반
                { 4, new MultiCounterCalculationStrategy() },      // 방법 4: 복합형 카운터
                { 31, new RemainCapacityBasedCalculationStrategy() } // 방법 31: 잔량 기반 계산
            };
        }

        /// <summary>
        /// 새로운 계산 전략을 등록합니다.
        /// </summary>
        public void RegisterStrategy(int methodId, ICounterCalculationStrategy strategy)
        {
            // Adds or replaces an entry, so a built-in id such as 1 can be overridden; registering
            // 5 has no effect on Calculate.
            _strategies[methodId] = strategy;
        }

        /// <summary>
        /// 원시 데이터로부터 카운터 값을 계산합니다.
        /// </summary>
        public CounterCalculationResult Calculate(int calculationMethodId, Dictionary<string, int?> rawData, string customFormula = null)
        {
            ICounterCalculationStrategy strategy;

            if (calculationMethodId == 5) // 사용자 정의 수식
            {
                // Only a counter formula is passed, so this strategy's CalculateToner returns
                // null; an empty formula falls back to black plus color.
                strategy = new CustomFormulaCalculationStrategy(customFormula);
            }
            else if (!_strategies.TryGetValue(calculationMethodId, out strategy))
            {
                // Unknown ids, including 0, use direct SNMP values instead of failing.
                strategy = new DirectCalculationStrategy(); // 기본: 방법 1
            }

            int totalCount = strategy.CalculateCounter(rawData);
            int? tonerLevel = strategy.CalculateToner(rawData);

            // BlackTonerLevel holds the strategy's toner result (for method 4, the lowest positive
            // color level), while cyan, magenta and yellow are raw values, possibly null;
            // BlackPrintCount and ColorPrintCount stay unset.
            return new CounterCalculationResult
            {
                TotalPrintCount = totalCount,
                BlackTonerLevel = tonerLevel,
                CyanTonerLevel = rawData.TryGetValue("CyanTonerLevel", out var cyan) ? cyan : null,
                MagentaTonerLevel = rawData.TryGetValue("MagentaTonerLevel", out var magenta) ? magenta : null,
                YellowTonerLevel = rawData.TryGetValue("YellowTonerLevel", out var yellow) ? yellow : null,
                CalculationMethodId = calculationMethodId
            };
        }

        /// <summary>
        /// 토너 잔량을 계산합니다.
        /// </summary>
        public TonerLevelResult CalculateToner(
            TonerCalculationInfo tonerCalcInfo,
            Dictionary<string, int?> oidValues)
        {
            // Method id and name are copied even when no color is configured, so the result always
            // says which method was asked for.
            var result = new TonerLevelResult
            {
                CalculationMethodId = tonerCalcInfo.CalculationMethodId,
                CalculationMethod = tonerCalcInfo.CalculationMethod
            };

            // 블랙 토너 계산
            if (!string.IsNullOrEmpty(tonerCalcInfo.BlackTonerLevelOid))
            {
                // Colors without a level OID are skipped and stay null, the same as a color whose
                // value was not collected.
                result.BlackTonerLevel = CalculateTonerLevel(
                    tonerCalcInfo.CalculationMethodId,
                    tonerCalcInfo.BlackTonerLevelOid,
                    tonerCalcInfo.BlackTonerMaxOid,
                    tonerCalcInfo.BlackMaxCapacity,
                    oidValues
                );
            }

            // 시안 토너 계산
            if (!string.IsNullOrEmpty(tonerCalcInfo.CyanTonerLevelOid))
            {
                result.CyanTonerLevel = CalculateTonerLevel(
                    tonerCalcInfo.CalculationMethodId,
                    tonerCalcInfo.CyanTonerLevelOid,
                    tonerCalcInfo.CyanTonerMaxOid,
                    tonerCalcInfo.CyanMaxCapacity,
                    oidValues
                );
            }

            // 마젠타 토너 계산
            if (!string.IsNullOrEmpty(tonerCalcInfo.MagentaTonerLevelOid))
            {
                result.MagentaTonerLevel = CalculateTonerLevel(
                    tonerCalcInfo.CalculationMethodId,
                    tonerCalcInfo.MagentaTonerLevelOid,
                    tonerCalcInfo.MagentaTonerMaxOid,
                    tonerCalcInfo.MagentaMaxCapacity,
                    oidValues
                );
            }

            // 옐로우 토너 계산
            if (!string.IsNullOrEmpty(tonerCalcInfo.YellowTonerLevelOid))
            {
                result.YellowTonerLevel = CalculateTonerLevel(
                    tonerCalcInfo.CalculationMethodId,
                    tonerCalcInfo.YellowTonerLevelOid,
                    tonerCalcInfo.YellowTonerMaxOid,
                    tonerCalcInfo.YellowMaxCapacity,
                    oidValues
                );
            }

            return result;
        }

        private int? CalculateTonerLevel(
            int calculationMethodId,
            string levelOid,
            string? maxOid,
            int? maxCapacity,
            Dictionary<string, int?> oidValues)
        {
            // A missing or null level means no reading, so the color is null before any method
            // runs.
            if (!oidValues.TryGetValue(levelOid, out var level) || level == null)
                return null;

            // A null max OID looks up the empty string, which finds a value only if such a key
            // exists; otherwise max stays null and the methods needing it return null.
            oidValues.TryGetValue(maxOid ?? "", out var max);

            // With level 300 and max 1200, methods 1 and 7 give 25 and methods 2 and 8 give 75;
            // method 3 divides by the configured capacity instead; method 5 uses integer division,
            // so 873 gives 87; method 6 gives 100 minus level. Methods 0 and 4 map -3 to 100, -2
            // to 20, pass 0..100 through and turn other values into null. Only methods 5 and 6
            // clamp to 0..100, Math.Round sends halves to even, and any other id gives null.
            return calculationMethodId switch
            {
                0 => CalculateDirect(level.Value),                    // 직접 %
                1 => max.HasValue && max.Value > 0 ? (int)Math.Round(level.Value * 100.0 / max.Value) : null,  // 백분율
                2 => max.HasValue && max.Value > 0 ? (int)Math.Round((max.Value - level.Value) * 100.0 / max.Value) : null,  // 잔량
                3 => maxCapacity.HasValue && maxCapacity.Value > 0 ? (int)Math.Round(level.Value * 100.0 / maxCapacity.Value) : null,  // 소모량
                4 => CalculateCustomRange(level.Value),              // 사용자 정의
                5 => Math.Min(Math.Max(level.Value / 10, 0), 100),   // 10분율
                6 => Math.Min(Math.Max(100 - level.Value, 0), 100),  // Reverse %
                7 => max.HasValue && max.Value > 0 ? (int)Math.Round(level.Value * 100.0 / max.Value) : null,  // 최대값-현재값 (백분율)
                8 => max.HasValue && max.Value > 0 ? (int)Math.Round((max.Value - level.Value) * 100.0 / max.Value) : null,  // 최대값-사용값 (백분율)
                _ => null
            };
        }

        /// <summary>
        /// 방법 0: 직접 % 값 사용
        /// </summary>
        private int? CalculateDirect(int value)
        {
            // 음수 값 처리 (SNMP 에러 코드)
            // -1: NOT_INSTALLED, -2: LOW_TONER, -3: OK
            return value switch
            {
                -3 => 100,   // OK
                -2 => 20,    // LOW_TONER
                -1 => null,  // NOT_INSTALLED, UNKNOWN - N/A 처리
                >= 0 and <= 100 => value,  // 정상 %
                _ => null    // 0-100 범위 초과
            };
        }

        /// <summary>
        /// 방법 4: 사용자 정의 범위 처리
        /// </summary>
        private int? CalculateCustomRange(int value)
        {
            // 음수 값 처리
            return value switch
            {
                -3 => 100,   // OK
                -2 => 20,    // LOW_TONER
                0 => 0,      // EMPTY
                >= 1 and <= 100 => value,  // 정상 %
                _ => null    // 1-100 범위 초과
            };
        }
    }

    /// <summary>
    /// 카운터 계산 결과
    /// </summary>
    public class CounterCalculationResult
    {
        public int TotalPrintCount { get; set; }
        public int? BlackPrintCount { get; set; }
        public int? ColorPrintCount { get; set; }
        public int? BlackTonerLevel { get; set; }
        public int? CyanTonerLevel { get; set; }
        public int? MagentaTonerLevel { get; set; }
        public int? YellowTonerLevel { get; set; }
        public int CalculationMethodId { get; set; }
    }

    /// <summary>
    /// 토너 계산 결과
    /// </summary>
    public class TonerLevelResult
    {
        /// <summary>
        /// Color levels are percentages from CalculateTonerLevel, or null when not configured, not
        /// collected or not computable.
        /// </summary>
        public int CalculationMethodId { get; set; }
        public string CalculationMethod { get; set; } = "";
        public int? BlackTonerLevel { get; set; }
        public int? CyanTonerLevel { get; set; }
        public int? MagentaTonerLevel { get; set; }
        public int? YellowTonerLevel { get; set; }
    }
}
