/*
 * Contract with one method taking a printer, an optional database driver result, a simple config
 * and an existing-default flag.
 */
using AlroDor.Core.Models;
using SYDATRA.Models;

namespace SYDATRA.Services.Abstractions
{
    public interface IPrinterConfigurationService
    {
        /// <summary>
        /// 장비의 프린터 설정 적용
        /// </summary>
        void ApplyPrinterConfiguration(PrinterInfo printer, DbDriverSearchResult? dbResult, SimplePrinterConfig config, bool isAnyDefaultExist);
    }
}
