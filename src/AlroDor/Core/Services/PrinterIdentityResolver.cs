using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// Decides a printer's manufacturer, model and serial from the raw identity strings it
    /// answered with.
    /// </summary>
    public class PrinterIdentityResolver
    {
        private readonly PrinterModelParsingService _parsingService;

        public PrinterIdentityResolver(PrinterModelParsingService? parsingService)
        {
            _parsingService = parsingService ?? new PrinterModelParsingService();
        }

        /// <summary>
        /// Succeeds when both a manufacturer and a model are found. The model comes from the
        /// model fields in order of trust (model name, hrDeviceDescr, HP device ID, extra
        /// candidates, an earlier parse, sysDescr, printer name); a value that only names the
        /// manufacturer does not count.
        /// </summary>
        public PrinterIdentityResult Resolve(PrinterIdentityInput input)
        {
            var manufacturer = ResolveManufacturer(input);
            var modelCandidates = new[] { input.ModelName, input.HrDeviceDescr, ParseHpDeviceModel(input.HpDeviceDefinition) }
                .Concat(input.AdditionalModelCandidates)
                .Concat(new[] { input.InitialParsedModel, _parsingService.ParseDeviceInfo(input.SysDescr).Model, input.PrtGeneralName });
            var model = modelCandidates
                .Select(candidate => candidate?.Trim())
                .FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate)
                    && PrinterModelParsingService.ToCanonicalManufacturer(candidate) == null);
            var serial = new[] { input.SerialNumber }
                .Concat(input.AdditionalSerialCandidates)
                .Select(PrinterSerialNumberHelper.NormalizeReliableSerialNumber)
                .FirstOrDefault(candidate => candidate != null);

            return new PrinterIdentityResult
            {
                Manufacturer = manufacturer,
                Model = model,
                SerialNumber = serial,
                IsSuccess = !string.IsNullOrWhiteSpace(manufacturer) && !string.IsNullOrWhiteSpace(model)
            };
        }

        /// <summary>
        /// Canonical manufacturer from the vendor name, the sysObjectID's enterprise number, an
        /// earlier parse, then the free-text fields; null when none names a known manufacturer.
        /// </summary>
        public string? ResolveManufacturer(PrinterIdentityInput input)
        {
            var fromFields = new[] { input.VendorName, input.InitialParsedManufacturer }
                .Select(PrinterModelParsingService.ToCanonicalManufacturer)
                .FirstOrDefault(name => name != null);
            if (fromFields != null)
            {
                return fromFields;
            }

            var fromEnterprise = PrinterOidConstants.GetManufacturerByEnterpriseNumber(
                PrinterOidConstants.ParseEnterpriseNumber(input.SysObjectId));
            if (fromEnterprise != null)
            {
                return fromEnterprise;
            }

            return new[] { input.SysDescr, input.HrDeviceDescr, input.ModelName, input.PrtGeneralName }
                .Select(text => _parsingService.ParseDeviceInfo(text).Manufacturer)
                .FirstOrDefault(name => name != null);
        }

        /// <summary>
        /// The MDL (or MODEL) field of an IEEE 1284 device ID such as "MFG:HP;MDL:LaserJet M404;".
        /// </summary>
        private static string? ParseHpDeviceModel(string? deviceDefinition)
        {
            if (string.IsNullOrWhiteSpace(deviceDefinition))
            {
                return null;
            }

            var match = Regex.Match(deviceDefinition, @"(?:^|;)\s*(?:MDL|MODEL)\s*:([^;]+)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }
    }
}
