using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// Turns INF hardware IDs such as "USBPRINT\HPHP_LaserJet_Pro_M404A3C8" into model names
    /// ("HP LaserJet Pro M404").
    /// </summary>
    public static class ModelNameNormalizationCompat
    {
        /// <summary>
        /// IEEE 1284 based IDs end in a four-digit hex checksum after the manufacturer and model.
        /// </summary>
        private static readonly string[] ChecksumBuses = { "USBPRINT", "LPTENUM", "DOT4PRT", "DOT4", "WSDPRINT" };

        /// <summary>
        /// Model name from a printer hardware ID, or an empty string when the ID names no model
        /// (PCI or other bus IDs, or nothing after the bus prefix).
        /// </summary>
        public static string ParseHardwareIdToModelOrEmpty(string hardwareId)
        {
            if (string.IsNullOrWhiteSpace(hardwareId)) return string.Empty;
            int slash = hardwareId.LastIndexOf('\\');
            if (slash <= 0 || slash == hardwareId.Length - 1) return string.Empty;

            string bus = hardwareId.Substring(0, hardwareId.IndexOf('\\')).Trim();
            string modelPart = hardwareId.Substring(slash + 1).Trim();
            // Vendor/device-number IDs (VEN_, PID_, ...) carry no model name.
            if (Regex.IsMatch(modelPart, @"^(VEN|VID|PID|DEV)_", RegexOptions.IgnoreCase)) return string.Empty;

            if (Array.Exists(ChecksumBuses, b => b.Equals(bus, StringComparison.OrdinalIgnoreCase))
                && modelPart.Length > 4 && Regex.IsMatch(modelPart, @"[0-9A-Fa-f]{4}$"))
            {
                modelPart = modelPart.Substring(0, modelPart.Length - 4);
            }

            return NormalizeUnderscores(CleanManufacturerPrefix(modelPart));
        }

        /// <summary>
        /// Drops the manufacturer that 1284 IDs put in front of a model that repeats it:
        /// "HPHP_LaserJet" gives "HP_LaserJet", "Hewlett-PackardHP_LaserJet" gives "HP_LaserJet".
        /// A known manufacturer followed by a model that does not repeat it is kept and parted
        /// from the model: "CanoniR-ADV_C3530" gives "Canon_iR-ADV_C3530".
        /// </summary>
        public static string CleanManufacturerPrefix(string modelPart)
        {
            if (string.IsNullOrEmpty(modelPart)) return string.Empty;
            if (modelPart.StartsWith("Hewlett-Packard", StringComparison.OrdinalIgnoreCase))
            {
                string rest = modelPart.Substring("Hewlett-Packard".Length).TrimStart('_', ' ');
                if (rest.Length > 0) return rest;
            }

            // A prefix that is immediately repeated ("EPSONEPSON_", "HPHP_") is the manufacturer.
            for (int length = modelPart.Length / 2; length >= 2; length--)
            {
                string prefix = modelPart.Substring(0, length);
                if (modelPart.Substring(length).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return modelPart.Substring(length);
            }

            foreach (var (alias, _) in PrinterModelParsingService.Aliases.OrderByDescending(a => a.Alias.Length))
            {
                if (modelPart.Length > alias.Length && modelPart.StartsWith(alias, StringComparison.OrdinalIgnoreCase))
                    return modelPart.Substring(0, alias.Length) + "_" + modelPart.Substring(alias.Length);
            }
            return modelPart;
        }

        /// <summary>
        /// Underscores become spaces, runs of spaces collapse to one, and the ends are trimmed.
        /// </summary>
        public static string NormalizeUnderscores(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return Regex.Replace(text.Replace('_', ' '), @"\s+", " ").Trim();
        }
    }
}
