/*
 * Applies a weighted counter formula to collected values. The string overloads deserialize the
 * JSON once, then the typed overloads pick the black or color item list and sum value times weight
 * for each item whose OID function id has a value. Empty JSON, unparsable JSON, an empty section
 * and arithmetic overflow all yield 0, and the display helper renders the same formula as readable
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// 출력 카운터 계산 서비스
    /// FormulaBuilder에서 생성된 가중치 공식을 실제 카운터 값에 적용합니다.
    /// </summary>
    public static class CounterCalculator
    {
        /// <summary>
        /// 카운터 공식 JSON과 OID 값 딕셔너리를 받아 흑백 출력 횟수를 계산 (레거시 호환용)
        /// </summary>
        /// <param name="formulaJson">FormulaBuilder에서 생성된 JSON 공식</param>
        /// <param name="oidValues">OID 기능 ID를 키로, 실제 조회된 값을 값으로 하는 딕셔너리</param>
        public static long CalculateBlack(string? formulaJson, Dictionary<int, long> oidValues)
        {
            if (string.IsNullOrEmpty(formulaJson))
                return 0;

            var formula = DeserializeFormula(formulaJson);
            return CalculateBlack(formula, oidValues);
        }

        public static long CalculateBlack(CounterFormula? formula, Dictionary<int, long> oidValues)
        {
            return CalculateSection(formula, oidValues, f => f.BlackItems);
        }

        /// <summary>
        /// 카운터 공식 JSON과 OID 값 딕셔너리를 받아 컬러 출력 횟수를 계산 (레거시 호환용)
        /// </summary>
        public static long CalculateColor(string? formulaJson, Dictionary<int, long> oidValues)
        {
            if (string.IsNullOrEmpty(formulaJson))
                return 0;

            var formula = DeserializeFormula(formulaJson);
            return CalculateColor(formula, oidValues);
        }

        public static long CalculateColor(CounterFormula? formula, Dictionary<int, long> oidValues)
        {
            return CalculateSection(formula, oidValues, f => f.ColorItems);
        }

        private static CounterFormula? DeserializeFormula(string? formulaJson)
        {
            try
            {
                var formula = JsonSerializer.Deserialize<CounterFormula>(formulaJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A formula with only the flat Items list is treated as black-only so older JSON
                // still counts; Items is assigned to BlackItems as the same list instance, and
                // ColorItems stays empty.
                if (formula != null && !formula.BlackItems.Any() && !formula.ColorItems.Any() && formula.Items.Any())
                    formula.BlackItems = formula.Items;
                return formula;
            }
            catch
            {
                // Malformed JSON returns null, which every caller turns into 0 or "공식 없음".
                return null;
            }
        }

        private static long CalculateSection(CounterFormula? formula, Dictionary<int, long> oidValues,
            Func<CounterFormula, List<CounterFormulaItem>?> sectionSelector)
        {
            if (formula == null)
                return 0;

            try
            {
                var items = sectionSelector(formula);
                if (items == null || !items.Any())
                    return 0;

                decimal result = 0;
                foreach (var item in items)
                {
                    // Items whose OID function id has no collected value are skipped, adding
                    // nothing rather than failing the whole sum.
                    if (oidValues.TryGetValue(item.OidFunctionId, out long value))
                    {
                        result += value * item.Weight;
                    }
                }

                // Math.Round on decimal rounds halves to even: values 1000 and 301 with weights
                // 1.0 and 0.5 give 1150.5, returned as 1150.
                return (long)Math.Round(result);
            }
            catch
            {
                // An overflow in the decimal sum or in the cast to long lands here and yields 0.
                return 0;
            }
        }

        /// <summary>
        /// 전체 공식(흑백+컬러)을 합산하여 한 번에 계산 (하위 호환용)
        /// </summary>
        public static long CalculateFromFormula(string? formulaJson, Dictionary<int, long> oidValues)
        {
            if (string.IsNullOrEmpty(formulaJson))
                return 0;

            // Parsed once and shared by both sections, so a legacy Items list counts only toward
            // black.
            var formula = DeserializeFormula(formulaJson);
            long black = CalculateBlack(formula, oidValues);
            long color = CalculateColor(formula, oidValues);
            
            return black + color;
        }

        /// <summary>
        /// 카운터 공식을 사람이 읽기 쉬운 문자열로 변환합니다.
        /// </summary>
        public static string FormulaToDisplayString(string? formulaJson)
        {
            if (string.IsNullOrEmpty(formulaJson))
                return "공식 없음";

            try
            {
                var formula = DeserializeFormula(formulaJson);
                if (formula == null) return "공식 없음";

                // A weight equal to 1 shows just the display name; any other weight appends
                // ×weight, so weight 0.5 gives "Name×0.5", formatted with the current culture.
                var blackParts = formula.BlackItems.Select(item =>
                    item.Weight == 1.0m ? item.DisplayName : $"{item.DisplayName}×{item.Weight}");

                var colorParts = formula.ColorItems.Select(item =>
                    item.Weight == 1.0m ? item.DisplayName : $"{item.DisplayName}×{item.Weight}");

                // An empty section prints "0", so a black-only formula reads "[흑백] A+B×0.5 | [컬러]
                // 0".
                string blackStr = blackParts.Any() ? string.Join("+", blackParts) : "0";
                string colorStr = colorParts.Any() ? string.Join("+", colorParts) : "0";

                return $"[흑백] {blackStr} | [컬러] {colorStr}";
            }
            catch
            {
                return "공식 오류";
            }
        }

    }
}
