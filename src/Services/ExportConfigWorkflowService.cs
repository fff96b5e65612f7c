using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Writes the selected printers as a semi-auto config file bound to this PC's setup.
    /// </summary>
    public class ExportConfigWorkflowService : IExportConfigWorkflowService
    {
        private readonly IBackupSaveWorkflowService _backupSaveWorkflowService;
        private readonly JsonMatchCodeService _jsonMatchCodeService;
        private readonly AuthenticationService _authService;

        public ExportConfigWorkflowService(
            IBackupSaveWorkflowService backupSaveWorkflowService,
            JsonMatchCodeService jsonMatchCodeService,
            AuthenticationService authService)
        {
            _backupSaveWorkflowService = backupSaveWorkflowService;
            _jsonMatchCodeService = jsonMatchCodeService;
            _authService = authService;
        }

        /// <summary>
        /// A selected printer installed on this PC is exported as collected there, under its listed
        /// maker and model; any other with the options chosen for it. The auth record is taken
        /// from the PC's state now.
        /// </summary>
        public async Task<ExportConfigWorkflowResult> ExecuteAsync(
            IEnumerable<PrinterInfo> selectedPrinters,
            string outputPath,
            BackupSourcePreviewResult? preparedSource = null)
        {
            var selected = selectedPrinters?.ToList() ?? new List<PrinterInfo>();
            if (selected.Count == 0 || string.IsNullOrWhiteSpace(outputPath))
            {
                return new ExportConfigWorkflowResult { Status = ExportConfigWorkflowStatus.InvalidInput, Message = "내보낼 프린터와 저장 위치를 선택하세요." };
            }

            try
            {
                var source = preparedSource ?? await _backupSaveWorkflowService.GetPreviewAsync();
                var configs = selected
                    .Where(p => !string.IsNullOrWhiteSpace(p.IP))
                    .GroupBy(p => p.IP, StringComparer.OrdinalIgnoreCase)
                    .Select(group => source.Collection.Printers.FirstOrDefault(c => string.Equals(c.Ip, group.Key, StringComparison.OrdinalIgnoreCase)) is { } installed
                        ? WithListedModel(installed, group.First())
                        : ToConfig(group.First()))
                    .ToList();
                if (configs.Count == 0)
                {
                    return new ExportConfigWorkflowResult { Status = ExportConfigWorkflowStatus.NoBackupTargets, Message = "내보낼 프린터가 없습니다." };
                }

                var config = new SimpleAutoInstallConfig
                {
                    Mode = AutoInstallMode.SemiAuto,
                    Printers = configs,
                    Auth = _jsonMatchCodeService.CreateAuthInfo(source.Collection, _authService.LoggedUserId, JsonMatchCodeService.DefaultDirectInstallDomain)
                };
                await File.WriteAllTextAsync(outputPath, config.ToJson());
                return new ExportConfigWorkflowResult { Status = ExportConfigWorkflowStatus.Success, Message = $"프린터 {configs.Count}대의 설정을 저장했습니다.", PrinterCount = configs.Count };
            }
            catch (Exception ex)
            {
                return new ExportConfigWorkflowResult { Status = ExportConfigWorkflowStatus.Error, Message = $"설정 내보내기 실패: {ex.Message}" };
            }
        }

        /// <summary>
        /// An installed printer's collected config under the maker and model that the scanned list
        /// knows (the collected ones are the driver name where the device does not answer SNMP);
        /// a row of the installed list knows no maker and keeps the collected ones. The collected
        /// config, which the auth record is computed from, stays as it is.
        /// </summary>
        private static SimplePrinterConfig WithListedModel(SimplePrinterConfig installed, PrinterInfo printer)
        {
            if (string.IsNullOrWhiteSpace(printer.Manufacturer))
            {
                return installed;
            }

            var config = installed.Clone();
            config.Manufacturer = printer.Manufacturer;
            config.Model = printer.Model;
            return config;
        }

        /// <summary>A printer's install choices as a config.</summary>
        public static SimplePrinterConfig ToConfig(PrinterInfo printer) => new()
        {
            Ip = printer.IP,
            Name = printer.PrinterName,
            Manufacturer = printer.Manufacturer,
            Model = printer.Model,
            Common = new SimplePrinterCommonConfig
            {
                PortName = $"SYDATRA_{printer.IP}",
                IncludeIpInName = printer.IncludeIpInName,
                EnableBidirectionalPort = printer.EnableBidirectionalPort,
                IsDefault = printer.IsDefaultPrinter,
                InstallScanner = printer.InstallScanner,
                InstallFax = printer.InstallFax,
                Naps2Profile = printer.Naps2Profile
            },
            A4 = ToPaperConfig(printer.InstallMono, printer.InstallColor, printer.A4Options),
            A3 = ToPaperConfig(printer.InstallMono, printer.InstallColor, printer.A3Options)
        };

        private static SimplePaperConfig ToPaperConfig(bool mono, bool color, PaperSizeOptions options) => new()
        {
            Black = mono && options.InstallMono,
            BlackSimplex = options.MonoSimplex,
            BlackDuplex = options.MonoDuplex,
            BlackRearTray = options.MonoRearTray,
            BlackIsDefault = options.MonoIsDefault,
            BlackDefault = options.MonoDefault.ToString(),
            UseCompatibility = options.UseMonoCompatibility,
            Color = color && options.InstallColor,
            ColorSimplex = options.ColorSimplex,
            ColorDuplex = options.ColorDuplex,
            ColorRearTray = options.ColorRearTray,
            ColorHighQuality = options.ColorHighQuality,
            ColorIsDefault = options.ColorIsDefault,
            ColorDefault = options.ColorDefault.ToString(),
            ColorUseCompatibility = options.UseColorCompatibility,
            IsLongEdge = options.IsLongEdge
        };
    }
}
