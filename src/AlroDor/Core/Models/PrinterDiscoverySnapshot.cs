/*
 * Holds the outcome of probing one printer on the network as a fixed set of values: the
 * constructor assigns every argument to a get-only property, so a snapshot cannot change once
 * built. Reachability, query success and whether a capabilities query was tried are kept as three
 * separate flags.
 */
namespace AlroDor.Core.Models;

public sealed class PrinterDiscoverySnapshot
{
    public PrinterDiscoverySnapshot(
        string networkAddress,
        string manufacturer,
        string model,
        string serialNumber,
        bool isReachable,
        bool isQuerySuccessful,
        bool wasCapabilitiesQueryAttempted,
        bool? supportsColor,
        bool? supportsDuplex,
        bool? supportsManualFeed,
        bool? supportsA3,
        string printerTechnology)
    {
        NetworkAddress = networkAddress;
        Manufacturer = manufacturer;
        Model = model;
        SerialNumber = serialNumber;
        IsReachable = isReachable;
        IsQuerySuccessful = isQuerySuccessful;
        WasCapabilitiesQueryAttempted = wasCapabilitiesQueryAttempted;
        SupportsColor = supportsColor;
        SupportsDuplex = supportsDuplex;
        SupportsManualFeed = supportsManualFeed;
        SupportsA3 = supportsA3;
        PrinterTechnology = printerTechnology;
    }

    public string NetworkAddress { get; }

    public string Manufacturer { get; }

    public string Model { get; }

    public string SerialNumber { get; }

    public bool IsReachable { get; }

    public bool IsQuerySuccessful { get; }

    public bool WasCapabilitiesQueryAttempted { get; }

    /// <summary>
    /// Capability flags are nullable, so null is a third state apart from true and false, and a
    /// reader should not treat it as false.
    /// </summary>
    public bool? SupportsColor { get; }

    public bool? SupportsDuplex { get; }

    public bool? SupportsManualFeed { get; }

    public bool? SupportsA3 { get; }

    public string PrinterTechnology { get; }
}
