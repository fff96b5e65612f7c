/*
 * Data shapes for a weighted counter formula stored as JSON: black and color lists of items, each
 * tying an OID function id to a decimal weight, plus a record holding one function's raw value or
 * error. CounterCalculator reads the formula and moves a lone Items list into BlackItems.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlroDor.Core.Models
{
    /// <summary>
    /// 출력 공식 모델 (흑백 및 컬러 공식 통합)
    /// </summary>
    public class CounterFormula
    {
        [JsonPropertyName("blackItems")]
        public List<CounterFormulaItem> BlackItems { get; set; } = new();

        [JsonPropertyName("colorItems")]
        public List<CounterFormulaItem> ColorItems { get; set; } = new();

        /// <summary>
        /// Flat list read from older JSON; after deserialization it becomes the black section only
        /// when both other lists are empty.
        /// </summary>
        [JsonPropertyName("items")]
        public List<CounterFormulaItem> Items { get; set; } = new();
    }

    /// <summary>
    /// 카운터 공식 항목 (개별 OID 기능별 가중치)
    /// </summary>
    public class CounterFormulaItem
    {
        [JsonPropertyName("oidFunctionId")]
        public int OidFunctionId { get; set; }

        [JsonPropertyName("functionName")]
        public string FunctionName { get; set; } = string.Empty;

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = string.Empty;

        [JsonPropertyName("weight")]
        public decimal Weight { get; set; } = 1.0m;
    }

    public class OidVerificationData
    {
        [JsonPropertyName("functionName")]
        public string FunctionName { get; set; } = string.Empty;

        [JsonPropertyName("rawValue")]
        public string RawValue { get; set; } = string.Empty;

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}
