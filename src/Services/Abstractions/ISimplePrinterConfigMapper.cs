/*
 * Contract for converting one simple printer config into a PrinterInfo.
 */
using SYDATRA.Models;
using AlroDor.Core.Models;

namespace SYDATRA.Services.Abstractions;

public interface ISimplePrinterConfigMapper
{
    PrinterInfo Map(SimplePrinterConfig config);
}
