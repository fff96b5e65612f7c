namespace SYDATRA.Services
{
    /// <summary>
    /// The window keeps it for capability queries; no chain asks it for any yet (the capabilities
    /// come from PrinterEnrichmentService and PrinterValidationService).
    /// </summary>
    public class PrinterCapabilitiesService
    {
    }
}
