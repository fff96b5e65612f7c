using System.Threading;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using AlroDor.Core.Services;

namespace SYDATRA.Services
{
    /// <summary>
    /// Asks one address over SNMP for the printer's maker, model and serial, off the caller's
    /// thread.
    /// </summary>
    public class SnmpPrinterScanner
    {
        private readonly SnmpDeviceClient _snmpDeviceClient;

        public SnmpPrinterScanner(SnmpDeviceClient snmpDeviceClient)
        {
            _snmpDeviceClient = snmpDeviceClient;
        }

        public Task<PrinterDiscoverySnapshot> QueryAsync(string address, int timeoutMilliseconds, bool enableWalkFallback, CancellationToken cancellationToken)
        {
            return Task.Run(() => _snmpDeviceClient.Query(address, null, SnmpQueryVersion.V1, timeoutMilliseconds, enableWalkFallback), cancellationToken);
        }
    }
}
