/*
 * Contract for running a workflow over printers, each paired with its list of install items.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SYDATRA.Models;
using AlroDor.Core.Models;

namespace SYDATRA.Services.Abstractions;

public interface IScannerWorkflowService
{
    /// <summary>
    /// The progress reporter takes a nullable int with a message, and the device reporter may be
    /// omitted.
    /// </summary>
    Task<ScannerWorkflowResult> ExecuteAsync(
        Dictionary<PrinterInfo, List<PrinterInstallItem>> allInstallItems,
        Action<int?, string> progressReporter,
        Action<PrinterInfo>? currentDeviceReporter = null);
}
