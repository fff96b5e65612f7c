/*
 * Collects optional identity strings for one printer alongside earlier parsed manufacturer and
 * model values.
 */
using System.Collections.Generic;

namespace AlroDor.Core.Models;

public sealed class PrinterIdentityInput
{
    public string? SysDescr { get; set; }

    public string? HrDeviceDescr { get; set; }

    public string? PrtGeneralName { get; set; }

    public string? VendorName { get; set; }

    public string? ModelName { get; set; }

    public string? SysObjectId { get; set; }

    public string? SerialNumber { get; set; }

    public string? InitialParsedManufacturer { get; set; }

    public string? InitialParsedModel { get; set; }

    public string? HpDeviceDefinition { get; set; }

    /// <summary>
    /// Both candidate lists start as empty collections rather than null, so they can be enumerated
    /// without a null check unless a caller assigns null.
    /// </summary>
    public IReadOnlyList<string> AdditionalModelCandidates { get; set; } = [];

    public IReadOnlyList<string> AdditionalSerialCandidates { get; set; } = [];
}
