namespace AlroDor.Core.Services;

/// <summary>
/// Finds what a device at a network address is through WSD and IPP.
/// </summary>
public interface IDeviceDiscoveryClient
{
}
