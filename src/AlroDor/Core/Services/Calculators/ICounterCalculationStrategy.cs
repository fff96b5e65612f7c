using System.Collections.Generic;

namespace AlroDor.Core.Services.Calculators
{
    using AlroDor.Core.Models;

    /// <summary>
    /// 계산식이 필요한 프린터의 전략 인터페이스
    /// </summary>
    public interface ICounterCalculationStrategy
    {
        /// <summary>
        /// 수집된 원시 OID 데이터를 받아 최종 카운터 값을 계산
        /// </summary>
        /// <param name="rawData">Key: 논리적 이름("TotalPages"), Value: 수집한 값</param>
        int CalculateCounter(Dictionary<string, int?> rawData);
        
        /// <summary>
        /// 토너 레벨 계산
        /// </summary>
        int? CalculateToner(Dictionary<string, int?> rawData);
    }
}
