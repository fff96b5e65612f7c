using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// Method 5 strategy: evaluates a user expression in which OID_&lt;key&gt; names are replaced
    /// by the raw readings.
    /// </summary>
    public class CustomFormulaCalculationStrategy : ICounterCalculationStrategy
    {
        private readonly string _counterFormula;
        private readonly string _tonerFormula;

        public CustomFormulaCalculationStrategy(string counterFormula = null, string tonerFormula = null)
        {
            _counterFormula = counterFormula;
            _tonerFormula = tonerFormula;
        }

        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            // With no counter formula it falls back to black plus colour, the same as keys missing
            // from the formula.
            if (string.IsNullOrWhiteSpace(_counterFormula))
            {
                // 기본 계산
                int bwCount = rawData.TryGetValue("BlackPrintCount", out var bw) ? bw ?? 0 : 0;
                int colorCount = rawData.TryGetValue("ColorPrintCount", out var color) ? color ?? 0 : 0;
                return bwCount + colorCount;
            }

            return EvaluateFormula(_counterFormula, rawData) ?? 0;
        }

        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            if (string.IsNullOrWhiteSpace(_tonerFormula))
                return null;

            int? result = EvaluateFormula(_tonerFormula, rawData);
            // A formula that fails and results outside 0..100 become null, so a bad formula shows
            // no toner level rather than a wrong one.
            return (result >= 0 && result <= 100) ? result : null;
        }

        private int? EvaluateFormula(string formula, Dictionary<string, int?> rawData)
        {
            try
            {
                // OID 변수를 실제 값으로 치환
                string expression = formula;
                // Replacement matches case-insensitively and runs longest key first, so OID_A
                // never matches inside OID_AB before AB is replaced.
                foreach (var kvp in rawData.OrderByDescending(pair => pair.Key.Length))
                {
                    string placeholder = $"OID_{kvp.Key}";
                    int value = kvp.Value ?? 0;
                    expression = Regex.Replace(expression, Regex.Escape(placeholder), value.ToString(), RegexOptions.IgnoreCase);
                }

                // 시스템 계산 엔진 활용 (DataTable.Compute는 간단한 사칙연산 및 함수 지원)
                var dataTable = new DataTable();
                var result = dataTable.Compute(expression, null);
                // Convert.ToInt32 rounds a fractional result to the nearest even integer, so 2.5
                // gives 2.
                return Convert.ToInt32(result ?? 0);
            }
            catch
            {
                // Any parse, evaluation or conversion failure gives null; the counter reads it
                // as 0, indistinguishable from a real zero.
                return null;
            }
        }
    }
}
