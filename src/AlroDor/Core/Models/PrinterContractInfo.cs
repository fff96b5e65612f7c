using System;
using System.Text.Json.Serialization;

namespace AlroDor.Core.Models
{
    /// <summary>
    /// 인쇄기 계약 정보
    /// </summary>
    public class PrinterContractInfo
    {
        /// <summary>
        /// 계약 ID
        /// </summary>
        public int ContractId { get; set; }

        /// <summary>
        /// 계약명 (예: "1 ~ 30000")
        /// </summary>
        public string ContractName { get; set; } = string.Empty;

        /// <summary>
        /// 계약 유형 (CPP, CPC, FLAT_FEE)
        /// </summary>
        public string ContractType { get; set; } = string.Empty;

        /// <summary>
        /// 월 흑백 기준 매수 (null 가능)
        /// </summary>
        public int? MonthlyBlackPages { get; set; }

        /// <summary>
        /// 월 컬러 기준 매수 (null 가능)
        /// </summary>
        public int? MonthlyColorPages { get; set; }

        /// <summary>
        /// 월 정액 (null 가능)
        /// </summary>
        public decimal? MonthlyFlatFee { get; set; }

        /// <summary>
        /// 정액 내용 설명
        /// </summary>
        public string? FlatFeeDescription { get; set; }

        /// <summary>
        /// 계약 시작일
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// 계약 종료일
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// 계약 상태 (ACTIVE, EXPIRED, PENDING)
        /// </summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// 기준 카운터값 (Base Count)
        /// </summary>
        public long? BaseCount { get; set; }

        /// <summary>
        /// 과금 시작일 (Billing Start Date)
        /// </summary>
        public DateTime? BillingStartDate { get; set; }

        /// <summary>
        /// 사용한 흑백 사용량 범위 (LastBlack ~ CurrentBlack)
        /// </summary>
        public int? UsedBlackPages { get; set; }

        /// <summary>
        /// 사용한 컬러 사용량 범위 (LastColor ~ CurrentColor)
        /// </summary>
        public int? UsedColorPages { get; set; }

        /// <summary>
        /// 과금 기간 범위 (BillingStartDate ~ BillingStartDate + 1개월)
        /// </summary>
        [JsonIgnore]
        public string BillingPeriodRange
        {
            get
            {
                // Without a billing start date there is no period, so a dash stands in for the
                // range.
                if (BillingStartDate == null) return "-";
                var start = BillingStartDate.Value;
                // Adding a month then stepping back a day gives an inclusive end: 2024-03-15
                // yields 2024-04-14. AddMonths clamps to month end, so 2024-01-31 yields
                // 2024-02-28.
                var end = start.AddMonths(1).AddDays(-1);  // 1개월 후 전날 = 동일일 전날
                return $"{start:yyyy-MM-dd} ~ {end:yyyy-MM-dd}";
            }
        }

        /// <summary>
        /// 실제 사용 사용량 (흑백 한도 사용량 / 컬러 한도 사용량)
        /// </summary>
        [JsonIgnore]
        public string UsedAmount
        {
            get
            {
                // A dash is shown only when both counts are null; one null side counts as zero
                // below.
                if (UsedBlackPages == null && UsedColorPages == null) return "-";
                
                int blackPages = UsedBlackPages ?? 0;
                int colorPages = UsedColorPages ?? 0;
                
                // Zero or missing colour usage prints only the black figure, e.g. 12,345;
                // otherwise "12,345 / 678". N0 groups thousands by the current culture.
                if (colorPages == 0)
                    return $"{blackPages:N0}";
                else
                    return $"{blackPages:N0} / {colorPages:N0}";
            }
        }

        /// <summary>
        /// 계약 범위 (흑백 한도 / 컬러 한도)
        /// </summary>
        [JsonIgnore]
        public string ContractAmount
        {
            get
            {
                // Same rule as usage: a dash only when both limits are null.
                if (MonthlyBlackPages == null && MonthlyColorPages == null) return "-";
                
                int blackPages = MonthlyBlackPages ?? 0;
                int colorPages = MonthlyColorPages ?? 0;
                
                // A contract with no colour limit, or a zero one, shows just the black limit, so a
                // colour-only contract displays as "0 / 5,000".
                if (colorPages == 0)
                    return $"{blackPages:N0}";
                else
                    return $"{blackPages:N0} / {colorPages:N0}";
            }
        }
    }
}
