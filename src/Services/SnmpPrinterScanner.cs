using System.Threading;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using AlroDor.Core.Services;

namespace SYDATRA.Services
{
    /// <summary>
    /// Asks one address over SNMP for the printer's maker, model and serial, on a thread of its
    /// own.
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
            // The query blocks its thread for up to the whole timeout: a thread of its own keeps a
            // wide scan from starving the pool that the WSD/IPP fallback's waits complete on.
            return Task.Factory.StartNew(
                () => _snmpDeviceClient.Query(address, null, SnmpQueryVersion.V1, timeoutMilliseconds, enableWalkFallback),
                cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }
}
