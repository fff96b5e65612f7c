using System;
using System.Collections.Generic;
using System.Linq;
using AlroDor.Core.Models;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    public class AutoInstallConfigService : IAutoInstallConfigService
    {
        private readonly IPrinterConfigurationService _printerConfigurationService;

        public AutoInstallConfigService(IPrinterConfigurationService printerConfigurationService)
        {
            _printerConfigurationService = printerConfigurationService;
        }

        /// <summary>
        /// The name itself when free, else the name with the first free number: "name (2)",
        /// "name (3)", ... Names are compared without regard to case.
        /// </summary>
        public string ResolveUniquePrinterName(string desiredName, IEnumerable<string> installedPrinterNames)
        {
            var taken = new HashSet<string>(installedPrinterNames.Where(n => n != null), StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(desiredName))
            {
                return desiredName;
            }

            var number = 2;
            while (taken.Contains($"{desiredName} ({number})"))
            {
                number++;
            }

            return $"{desiredName} ({number})";
        }

        /// <summary>
        /// The config's name, port and options onto the printer, as PrinterConfigurationService
        /// restores a saved config.
        /// </summary>
        public void ApplyConfigToPrinterInfo(PrinterInfo printerInfo, SimplePrinterConfig config)
        {
            _printerConfigurationService.ApplyPrinterConfiguration(printerInfo, null, config, true);
        }
    }
}
