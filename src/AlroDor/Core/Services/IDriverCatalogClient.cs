namespace AlroDor.Core.Services;

/// <summary>
/// Client of the driver catalog server.
/// </summary>
public interface IDriverCatalogClient
{
}
