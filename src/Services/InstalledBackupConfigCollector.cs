using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Collects this PC's network printers as configs (one per device, its queues merged) and its
    /// scanners, for backups and the auto-install auth check.
    /// </summary>
    public class InstalledBackupConfigCollector : IInstalledBackupConfigCollector
    {
        private const int ModelQueryTimeoutMilliseconds = 1000;

        /// <summary>
        /// What the install adds to a printer's name in its queue names: paper size, colour,
        /// variant and a clash number.
        /// </summary>
        private static readonly Regex OptionSuffix = new(@"( A3)?( 흑백| 컬러)( 양면| 후면급지)?( \(\d+\))?$");

        private readonly WindowsPrinterService _windowsPrinterService;
        private readonly PowerShellService _powerShellService;
        private readonly SnmpPrinterScanner _snmpPrinterScanner;
        private readonly string _deviceId;

        /// <summary>
        /// deviceId names this PC; the program gives its machine name.
        /// </summary>
        public InstalledBackupConfigCollector(
            WindowsPrinterService windowsPrinterService,
            PowerShellService powerShellService,
            SnmpPrinterScanner snmpPrinterScanner,
            string deviceId)
        {
            _windowsPrinterService = windowsPrinterService;
            _powerShellService = powerShellService;
            _snmpPrinterScanner = snmpPrinterScanner;
            _deviceId = deviceId;
        }

        /// <summary>
        /// The stages of InstalledBackupCollectionStage: queues on TCP/IP ports, each device's
        /// maker and model asked over SNMP (the driver name where the device does not answer), fax
        /// queues folded into their device, one config per device, then the snapshot with the
        /// Windows scanner devices.
        /// </summary>
        public async Task<InstalledBackupCollectionResult> CollectAsync(Action<InstalledBackupCollectionProgress>? progressCallback = null)
        {
            Report(progressCallback, InstalledBackupCollectionStage.DiscoverTargets, "설치된 네트워크 프린터 확인 중...");
            var queues = (await _windowsPrinterService.GetInstalledPrintersAsync() ?? new List<InstalledPrinterInfo>())
                .Where(q => !string.IsNullOrWhiteSpace(q.HostAddress))
                .ToList();

            Report(progressCallback, InstalledBackupCollectionStage.ResolveActualModels, "장치 모델 확인 중...");
            var devices = await Task.WhenAll(queues.Select(q => q.HostAddress!).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(async ip => (Ip: ip, Snapshot: await _snmpPrinterScanner.QueryAsync(ip, ModelQueryTimeoutMilliseconds, false, default))));

            Report(progressCallback, InstalledBackupCollectionStage.ResolveFaxQueues, "팩스 확인 중...");
            static bool IsFax(InstalledPrinterInfo queue) =>
                $"{queue.Name} {queue.DriverName}".Contains("fax", StringComparison.OrdinalIgnoreCase) || (queue.Name ?? string.Empty).Contains("팩스");

            Report(progressCallback, InstalledBackupCollectionStage.MergeConfigs, "프린터 구성 정리 중...");
            var printers = new List<SimplePrinterConfig>();
            foreach (var (ip, snapshot) in devices)
            {
                var deviceQueues = queues.Where(q => string.Equals(q.HostAddress, ip, StringComparison.OrdinalIgnoreCase)).ToList();
                var printQueues = deviceQueues.Where(q => !IsFax(q)).ToList();
                var first = printQueues.FirstOrDefault() ?? deviceQueues[0];
                printers.Add(new SimplePrinterConfig
                {
                    Ip = ip,
                    Name = OptionSuffix.Replace(first.Name ?? string.Empty, string.Empty),
                    Manufacturer = snapshot.IsQuerySuccessful ? snapshot.Manufacturer : null,
                    Model = snapshot.IsQuerySuccessful ? snapshot.Model : first.DriverName,
                    Common = new SimplePrinterCommonConfig
                    {
                        PortName = first.PortName,
                        IsDefault = deviceQueues.Any(q => q.IsDefault),
                        InstallFax = deviceQueues.Any(IsFax)
                    },
                    A4 = ToPaperConfig(printQueues, a3: false),
                    A3 = ToPaperConfig(printQueues, a3: true)
                });
            }

            Report(progressCallback, InstalledBackupCollectionStage.BuildSnapshot, "스캐너 확인 중...");
            var scanners = await _powerShellService.QueryJsonAsync(
                "Get-PnpDevice -Class Image | Select-Object -Property FriendlyName,InstanceId | ConvertTo-Json") ?? new List<JsonElement>();
            return new InstalledBackupCollectionResult
            {
                Printers = printers,
                Snapshot = new PrinterBackupSnapshot
                {
                    DeviceId = _deviceId,
                    Scanners = scanners.Select(s => new PrinterBackupSnapshotScanner
                    {
                        Name = s.GetProperty("FriendlyName").GetString(),
                        DeviceInstanceId = s.GetProperty("InstanceId").GetString()
                    }).ToList()
                }
            };
        }

        /// <summary>
        /// One paper size's queues and options, read from each queue name's option suffix (a
        /// name without one is a mono simplex queue), and its default from the queue that is the
        /// Windows default; no A3 config where no queue is A3.
        /// </summary>
        private static SimplePaperConfig? ToPaperConfig(List<InstalledPrinterInfo> printQueues, bool a3)
        {
            var paper = a3 ? null : new SimplePaperConfig { IsLongEdge = true };
            foreach (var queue in printQueues)
            {
                var suffix = OptionSuffix.Match(queue.Name ?? string.Empty);
                if (suffix.Groups[1].Success != a3)
                {
                    continue;
                }

                paper ??= new SimplePaperConfig { IsLongEdge = true };
                var variant = suffix.Groups[3].Value switch { " 양면" => DefaultOption.Duplex, " 후면급지" => DefaultOption.RearTray, _ => DefaultOption.Simplex };
                if (suffix.Groups[2].Value == " 컬러")
                {
                    paper.Color = true;
                    paper.ColorSimplex |= variant == DefaultOption.Simplex;
                    paper.ColorDuplex |= variant == DefaultOption.Duplex;
                    paper.ColorRearTray |= variant == DefaultOption.RearTray;
                    if (queue.IsDefault)
                    {
                        paper.ColorIsDefault = true;
                        paper.ColorDefault = variant.ToString();
                    }
                }
                else
                {
                    paper.Black = true;
                    paper.BlackSimplex |= variant == DefaultOption.Simplex;
                    paper.BlackDuplex |= variant == DefaultOption.Duplex;
                    paper.BlackRearTray |= variant == DefaultOption.RearTray;
                    if (queue.IsDefault)
                    {
                        paper.BlackIsDefault = true;
                        paper.BlackDefault = variant.ToString();
                    }
                }
            }

            return paper;
        }

        private static void Report(Action<InstalledBackupCollectionProgress>? callback, InstalledBackupCollectionStage stage, string message)
        {
            callback?.Invoke(new InstalledBackupCollectionProgress { Stage = stage, Message = message });
        }
    }
}
