namespace AlroDor.Core.Models
{
    /// <summary>
    /// 토너 레벨 계산 방식 열거형
    /// </summary>
    public enum TonerCalculationMethod
    {
        /// <summary>직접값 - 프린터가 이미 백분율로 제공</summary>
        Direct = 0,
        
        /// <summary>직접 퍼센테이지 - 현재값을 백분율로 사용</summary>
        Percentage = 0,
        
        /// <summary>최대값 + 남은 용량 - 남은 용량을 최대값으로 빼서 퍼센테이지</summary>
        MaxAndRemaining = 1,
        
        /// <summary>최대값 + 현재값 - 현재값을 최대값으로 나누기</summary>
        MaxAndCurrent = 1,
        
        /// <summary>최대값 + 사용량 - 사용량을 최대값으로 빼서 퍼센테이지</summary>
        MaxAndUsed = 2,
        
        /// <summary>현재값만 - 현재값을 그대로 사용</summary>
        CurrentOnly = 9,
        
        /// <summary>카트리지 용량 기반 - cc나 ml 단위로 계산</summary>
        CapacityBased = 3,
        
        /// <summary>사용자 정의 범위 - 최소값/최대값을 사용자가 지정</summary>
        CustomRange = 4,
        
        /// <summary>10분의 1 퍼센테이지 - 615는 61.5%를 의미</summary>
        TenthsPercentage = 5,
        
        /// <summary>역퍼센테이지 - 100은 0%, 0은 100%를 의미</summary>
        ReversePercentage = 6,
        
        /// <summary>무게 기반 - 무게를 퍼센테이지로 변환</summary>
        WeightBased = 7,
        
        /// <summary>체적용량 기반 - 체적을 용량으로 변환</summary>
        VolumeCapacityBased = 8
    }
    
    /// <summary>
    /// 토너 계산 정보 (계산 방식별 OID 정보)
    /// </summary>
    public class TonerCalculationInfo
    {
        /// <summary>
        /// 계산 방법 ID
        /// </summary>
        public int CalculationMethodId { get; set; }
        
        /// <summary>
        /// 계산 방식 (Direct, MaxAndRemaining, MaxAndUsed 등)
        /// </summary>
        public string CalculationMethod { get; set; } = nameof(TonerCalculationMethod.Direct);
        
        /// <summary>
        /// 흑백 토너 잔량 OID (현재값)
        /// </summary>
        public string? BlackTonerLevelOid { get; set; }
        
        /// <summary>
        /// 흑백 토너 최대값 OID
        /// </summary>
        public string? BlackTonerMaxOid { get; set; }
        
        /// <summary>
        /// 흑백 카트리지 최대 용량 (계산 방식에 따라 필요)
        /// </summary>
        public int? BlackMaxCapacity { get; set; }
        
        /// <summary>
        /// 청색 토너 잔량 OID (현재값)
        /// </summary>
        public string? CyanTonerLevelOid { get; set; }
        
        /// <summary>
        /// 청색 토너 최대값 OID
        /// </summary>
        public string? CyanTonerMaxOid { get; set; }
        
        /// <summary>
        /// 청색 카트리지 최대 용량
        /// </summary>
        public int? CyanMaxCapacity { get; set; }
        
        /// <summary>
        /// 자홍색 토너 잔량 OID (현재값)
        /// </summary>
        public string? MagentaTonerLevelOid { get; set; }
        
        /// <summary>
        /// 자홍색 토너 최대값 OID
        /// </summary>
        public string? MagentaTonerMaxOid { get; set; }
        
        /// <summary>
        /// 자홍색 카트리지 최대 용량
        /// </summary>
        public int? MagentaMaxCapacity { get; set; }
        
        /// <summary>
        /// 황색 토너 잔량 OID (현재값)
        /// </summary>
        public string? YellowTonerLevelOid { get; set; }
        
        /// <summary>
        /// 황색 토너 최대값 OID
        /// </summary>
        public string? YellowTonerMaxOid { get; set; }
        
        /// <summary>
        /// 황색 카트리지 최대 용량
        /// </summary>
        public int? YellowMaxCapacity { get; set; }
        
        /// <summary>
        /// 비고/메모
        /// </summary>
        public string? Notes { get; set; }
    }
}
