/*
 * Holds the outcomes of two lookups: a model's OID mappings with toner calculation and counter
 * formula, and whether a scanner driver is available. Both carry Success and Message next to their
 * data.
 */
using System.Collections.Generic;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services;

public class OidLookupResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Starts as an empty list, so readers need no null check unless it is replaced.
    /// </summary>
    public List<OidMappingInfo> OidMappings { get; set; } = new();
    public TonerCalculationInfo? TonerCalculation { get; set; }
    public string? CounterFormula { get; set; }
}

public class ScannerSupportLookupResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }

    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public int? ManufacturerId { get; set; }
    public bool IsAvailable { get; set; }

    public int? DriverId { get; set; }
    public string? DriverName { get; set; }
    public string? FileName { get; set; }
    public string? HardwareId { get; set; }
    public bool RequiresUuid { get; set; }
}
