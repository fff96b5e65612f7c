using System;

namespace AlroDor.Core.Services.Calculators
{
    /// <summary>
    /// 토너 계산 서비스
    /// </summary>
    public static class TonerCalculator
    {
        /// <summary>
        /// 토너 레벨 0~100 % 처리 (일반 정수 문자열에 대해서 그대로 출력)
        /// </summary>
        public static int CalculatePercent(string? value)
        {
            // 문자열을 정수로 변환 (예: "3", "-1")
            if (string.IsNullOrWhiteSpace(value))
                return -1;

            // Parsing fails on text such as "50%", which then gives -1.
            if (int.TryParse(value, out int intValue))
            {
                if (intValue == -1) return -1; // N/A
                if (intValue == -2) return -2; // LOW
                if (intValue == -3) return -3; // OK
                
                // 정상 잔량 수치(0~100)는 그대로 반환
                if (intValue >= 0 && intValue <= 100)
                    return intValue;
            }

            // Unparseable text and values outside -3..100 all become -1 (N/A).
            return -1;
        }

        /// <summary>
        /// 토너 레벨 % 계산 (방식 기반)
        /// </summary>
        public static int CalculatePercent(string method, int level, int? max)
        {
            // Status codes pass through unchanged before any method is applied.
            if (level == -1) return -1; // N/A
            if (level == -2) return -2; // LOW_TONER
            if (level == -3) return -3; // OK
            if (level < 0) return -1; // 기타 음수 오류

            // Integer division truncates: 333 of 1000 gives 33. Most ratio methods return -1
            // without a positive max.
            return method switch
            {
                "Percentage" or "Direct" or "0" => Math.Min(Math.Max(level, 0), 100), // 0-100
                "MaxAndRemaining" or "MaxAndCurrent" or "1" => max.HasValue && max > 0 ? Math.Min(Math.Max(level * 100 / max.Value, 0), 100) : -1, // 현재값 / 최대값 (%)
                "MaxAndUsed" or "2" => max.HasValue && max > 0 ? Math.Min(Math.Max(((max.Value - level) * 100) / max.Value, 0), 100) : -1,
                "CapacityBased" or "3" => max.HasValue && max > 0 ? Math.Min(Math.Max(level * 100 / max.Value, 0), 100) : -1,
                "CustomRange" or "4" => max.HasValue && max > 0 ? Math.Min(Math.Max(level * 100 / max.Value, 0), 100) : -1,
                "TenthsPercentage" or "5" => Math.Min(Math.Max(level / 10, 0), 100), // 10s %
                "ReversePercentage" or "6" => Math.Min(Math.Max(100 - level, 0), 100), // Reverse %
                "CurrentOnly" => level, // Current
                _ => CalculatePercent(level.ToString())
            };
        }
    }

}
