using System;

namespace AlroDor.Core.Models
{
    /// <summary>
    /// 프린터 정보
    /// </summary>
    public class Printer
    {
        public int Id { get; set; }

        /// <summary>
        /// 소속 서버/사이트/부서 ID
        /// </summary>
        public int? ServerId { get; set; }
        public int? SiteId { get; set; }
        public int? DepartmentId { get; set; }

        /// <summary>
        /// 제조사
        /// </summary>
        public string? Manufacturer { get; set; }

        /// <summary>
        /// 모델명 (예: Apeos C3570)
        /// </summary>
        public string? Model { get; set; }

        /// <summary>
        /// 시리얼 번호
        /// </summary>
        public string? SerialNumber { get; set; }

        /// <summary>
        /// 설치 위치
        /// </summary>
        public string? Location { get; set; }

        /// <summary>
        /// 검색된 서버(컴퓨터) 이름
        /// </summary>
        public string? ComputerName { get; set; }

        /// <summary>
        /// 장비 고유 식별자
        /// </summary>
        public string? InstanceId { get; set; }

        /// <summary>
        /// Required display name; defaults to empty, never null.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// IP 주소 또는 호스트명
        /// </summary>
        public string IpAddress { get; set; } = string.Empty;

        /// <summary>
        /// 커뮤니티 스트링
        /// </summary>
        public string Community { get; set; } = "public";

        /// <summary>
        /// 서버 전역 SerialNumber OID 조회 결과와 DB의 SerialNumber 일치 여부
        /// </summary>
        public bool IsServerIdentityVerified { get; set; }

        /// <summary>
        /// 프린터 매칭 전용 OID Set의 최신 업데이트 완료 일시
        /// </summary>
        public DateTime? LastOidUpdateAt { get; set; }

        /// <summary>
        /// SNMP 데이터 최종 수집 일시
        /// </summary>
        public DateTime? LastCollectedAt { get; set; }

        /// <summary>
        /// 계약 기간 최신 업데이트 완료 일시
        /// </summary>
        public DateTime? LastContractUpdateAt { get; set; }

        /// <summary>
        /// 최초 발견 일시
        /// </summary>
        public DateTime FirstSeenAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 마지막 수집 시기
        /// </summary>
        public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 등록 시기
        /// </summary>
        public DateTime RegisteredAt { get; set; } = DateTime.Now;

        /// <summary>
        /// 현재 상태 (기본값: 오프라인)
        /// </summary>
        public string Status { get; set; } = "오프라인";

        /// <summary>
        /// 연결된 OID 매핑
        /// </summary>
        public System.Collections.Generic.List<OidMappingInfo> OidMappings { get; set; } = new();

        // 연속 계산 거절 추적용
        public int ConsecutiveRejectionCount { get; set; } = 0;
        public DateTime? FirstRejectionDate { get; set; }
        public DateTime? LastRejectionDate { get; set; }
        public string? LastRejectionReason { get; set; }

        /// <summary>
        /// 토너 계산 정보
        /// </summary>
        public TonerCalculationInfo? TonerCalculation { get; set; }
        /// <summary>
        /// JSON formula text in the form read by CounterCalculator.
        /// </summary>
        public string? CounterFormula { get; set; }

        /// <summary>
        /// 최신 수집된 카운터 데이터
        /// </summary>
        public PrinterCounterData? CounterData { get; set; }

        /// <summary>
        /// 계약 정보
        /// </summary>
        public PrinterContractInfo? ContractInfo { get; set; }
    }

    /// <summary>
    /// 소모품 및 OID 매핑된 최종 정보
    /// </summary>
    public class OidMappingInfo
    {
        public int OidFunctionId { get; set; }
        public string FunctionName { get; set; } = string.Empty; // TC/BlackTonerMax 또는 PrinterSerialNumber 등
        public string DisplayName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Oid { get; set; } = string.Empty;
        public string? SnmpVersion { get; set; }
        public int Priority { get; set; }
        public string? DataType { get; set; }
        public string? Unit { get; set; }
        /// <summary>
        /// Toner method id attached to this OID mapping.
        /// </summary>
        public int TonerCalculationMethod { get; set; }
    }

    /// <summary>
    /// 프린터 카운터 데이터
    /// </summary>
    public class PrinterCounterData
    {
        /// <summary>
        /// 프린터 도달 가능 여부
        /// </summary>
        public bool IsReachable { get; set; } = true;

        /// <summary>
        /// 총 출력 페이지
        /// </summary>
        public int? TotalPrintCount { get; set; }

        /// <summary>
        /// 흑백 출력 페이지
        /// </summary>
        public int? BlackPrintCount { get; set; }

        /// <summary>
        /// 컬러 출력 페이지
        /// </summary>
        public int? ColorPrintCount { get; set; }

        /// <summary>
        /// 토너 잔량 - 흑백 (%)
        /// </summary>
        public int? BlackTonerLevel { get; set; }

        /// <summary>
        /// 토너 잔량 - 시안 (%)
        /// </summary>
        public int? CyanTonerLevel { get; set; }

        /// <summary>
        /// 토너 잔량 - 마젠타 (%)
        /// </summary>
        public int? MagentaTonerLevel { get; set; }

        /// <summary>
        /// 토너 잔량 - 노란색 (%)
        /// </summary>
        public int? YellowTonerLevel { get; set; }

        /// <summary>
        /// 장비 상태
        /// </summary>
        public string? DeviceStatus { get; set; }

        /// <summary>
        /// 수집 일시
        /// </summary>
        public DateTime CollectedAt { get; set; }

        /// <summary>
        /// 수집 성공 여부
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 오류 메시지 (수집 실패 시)
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// OID 검증 데이터 (OID 검증 페이지에서 사용)
        /// </summary>
        public System.Collections.Generic.List<OidVerificationData>? OidVerificationData { get; set; }

        /// <summary>
        /// 정규화된 흑백 토너 잔량 (표시용)
        /// -1 → "N/A", -2 → "Low", -3 → "OK", 0 이상 → "{value}", null → "-"
        /// </summary>
        public string NormalizedBlackTonerLevel => FormatTonerLevel(BlackTonerLevel);

        /// <summary>
        /// 정규화된 시안 토너 잔량 (표시용)
        /// </summary>
        public string NormalizedCyanTonerLevel => FormatTonerLevel(CyanTonerLevel);

        /// <summary>
        /// 정규화된 마젠타 토너 잔량 (표시용)
        /// </summary>
        public string NormalizedMagentaTonerLevel => FormatTonerLevel(MagentaTonerLevel);

        /// <summary>
        /// 정규화된 옐로우 토너 잔량 (표시용)
        /// </summary>
        public string NormalizedYellowTonerLevel => FormatTonerLevel(YellowTonerLevel);

        /// <summary>
        /// 토너 레벨 포맷팅 (Percentage 값 직접 표시)
        /// </summary>
        private string FormatTonerLevel(int? level)
        {
            if (!level.HasValue)
                return "-";

            // Only -1, -2 and -3 have labels; a -4 reading shows "-" like a missing value.
            return level.Value switch
            {
                -1 => "N/A",      // NOT_INSTALLED
                -3 => "OK",       // OK
                -2 => "Low",    // LOW_TONER
                >= 0 => $"{level.Value}",  // 수치만 표시 (쉼표 없이)
                _ => "-"          // 기타
            };
        }
    }
}
