using System;
using System.Collections.Generic;
using System.Linq;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// Standard printer OIDs, and the enterprise numbers (1.3.6.1.4.1.n) of printer manufacturers.
    /// </summary>
    public static class PrinterOidConstants
    {
        public static class Standard
        {
            /// <summary>ENTITY-MIB entPhysicalModelName and entPhysicalDescr of the first entity.</summary>
            public static readonly string[] ModelNameGetCandidates =
            {
                "1.3.6.1.2.1.47.1.1.1.1.13.1",
                "1.3.6.1.2.1.47.1.1.1.1.2.1"
            };

            /// <summary>ENTITY-MIB entPhysicalMfgName of the first entity.</summary>
            public static readonly string[] VendorNameGetCandidates =
            {
                "1.3.6.1.2.1.47.1.1.1.1.12.1"
            };

            /// <summary>Column prefixes matched against walked OIDs.</summary>
            public static readonly string[] VendorNameWalkCandidates =
            {
                "1.3.6.1.2.1.47.1.1.1.1.12"
            };

            public static readonly string[] ModelNameWalkCandidates =
            {
                "1.3.6.1.2.1.47.1.1.1.1.13",
                "1.3.6.1.2.1.25.3.2.1.3"
            };
        }

        /// <summary>
        /// Manufacturer -> enterprise numbers, the main number first.
        /// </summary>
        private static readonly (string Manufacturer, int[] EnterpriseNumbers)[] Enterprises =
        {
            ("HP", new[] { 11, 29999 }),
            ("Epson", new[] { 1248, 345 }),
            ("Canon", new[] { 1602, 1065, 1552, 5502 }),
            ("Samsung", new[] { 236 }),
            ("Xerox", new[] { 253 }),
            ("Fuji Xerox", new[] { 297 }),
            ("Brother", new[] { 2435 }),
            ("Ricoh", new[] { 367 }),
            ("Kyocera", new[] { 1347 }),
            ("Lexmark", new[] { 641 }),
            ("Konica Minolta", new[] { 18334 }),
            ("Sharp", new[] { 2385 }),
            ("OKI", new[] { 2001 }),
            ("Toshiba", new[] { 1129 }),
            ("Dell", new[] { 674 })
        };

        /// <summary>
        /// Vendor serial-number OIDs, asked when the Printer-MIB serial is missing.
        /// </summary>
        private static readonly Dictionary<string, string[]> SerialNumberOids = new(StringComparer.OrdinalIgnoreCase)
        {
            ["HP"] = new[] { "1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.3.0" },
            ["Epson"] = new[] { "1.3.6.1.4.1.1248.1.2.2.1.1.1.5.1" },
            ["Canon"] = new[] { "1.3.6.1.4.1.1602.1.2.1.4.0" },
            ["Samsung"] = new[] { "1.3.6.1.4.1.236.11.5.1.1.1.4.0" },
            ["Brother"] = new[] { "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.1.0" },
            ["Ricoh"] = new[] { "1.3.6.1.4.1.367.3.2.1.2.1.4.0" },
            ["Kyocera"] = new[] { "1.3.6.1.4.1.1347.43.5.1.1.28.1" },
            ["Xerox"] = new[] { "1.3.6.1.4.1.253.8.53.3.2.1.3.1" }
        };

        /// <summary>ENTITY-MIB entPhysicalSerialNum, tried for every manufacturer.</summary>
        private const string EntitySerialNumberOid = "1.3.6.1.2.1.47.1.1.1.1.11.1";

        /// <summary>
        /// The n of an OID under 1.3.6.1.4.1.n, with or without a leading dot; null otherwise.
        /// </summary>
        public static int? ParseEnterpriseNumber(string? oid)
        {
            const string enterprises = "1.3.6.1.4.1.";
            var text = oid?.Trim().TrimStart('.');
            if (string.IsNullOrEmpty(text) || !text.StartsWith(enterprises, StringComparison.Ordinal))
            {
                return null;
            }

            var arc = text.Substring(enterprises.Length).Split('.')[0];
            return int.TryParse(arc, out var number) ? number : null;
        }

        public static string? GetManufacturerByEnterpriseNumber(int? enterpriseNumber)
        {
            if (!enterpriseNumber.HasValue)
            {
                return null;
            }

            return Enterprises.FirstOrDefault(e => e.EnterpriseNumbers.Contains(enterpriseNumber.Value)).Manufacturer;
        }

        /// <summary>
        /// Enterprise numbers of a manufacturer name in any known spelling; empty when unknown.
        /// </summary>
        public static IEnumerable<int> GetEnterpriseNumbers(string manufacturer)
        {
            var canonical = PrinterModelParsingService.ToCanonicalManufacturer(manufacturer);
            return Enterprises.FirstOrDefault(e => e.Manufacturer == canonical).EnterpriseNumbers ?? Array.Empty<int>();
        }

        /// <summary>
        /// Serial-number OIDs for the manufacturer, or, without one, for the sysObjectID's
        /// enterprise; the ENTITY-MIB serial comes last.
        /// </summary>
        public static IEnumerable<string> GetSerialNumberFallbackCandidates(string? manufacturer, string? sysObjectId)
        {
            var canonical = PrinterModelParsingService.ToCanonicalManufacturer(manufacturer)
                ?? GetManufacturerByEnterpriseNumber(ParseEnterpriseNumber(sysObjectId));
            var vendorOids = canonical != null && SerialNumberOids.TryGetValue(canonical, out var oids)
                ? oids
                : Array.Empty<string>();
            return vendorOids.Append(EntitySerialNumberOid);
        }
    }
}
