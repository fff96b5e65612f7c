namespace AlroDor.Core.Services
{
    /// <summary>
    /// Collects page counters and toner levels from a printer.
    /// </summary>
    public interface ICounterCollectionService
    {
    }
}
