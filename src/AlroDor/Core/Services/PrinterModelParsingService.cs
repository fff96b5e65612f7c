using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// Reads the manufacturer and model out of free device text such as sysDescr or hrDeviceDescr.
    /// </summary>
    public class PrinterModelParsingService
    {
        /// <summary>
        /// Spellings seen in device text -> canonical manufacturer name. Longer spellings come
        /// before their prefixes ("Fuji Xerox" before "Xerox").
        /// </summary>
        internal static readonly (string Alias, string Manufacturer)[] Aliases =
        {
            ("Hewlett-Packard", "HP"), ("Hewlett Packard", "HP"), ("HP", "HP"),
            ("Epson", "Epson"), ("Seiko Epson", "Epson"),
            ("Canon", "Canon"),
            ("Samsung", "Samsung"),
            ("Fuji Xerox", "Fuji Xerox"), ("FUJIFILM", "Fuji Xerox"), ("Xerox", "Xerox"),
            ("Brother", "Brother"),
            ("Ricoh", "Ricoh"), ("Savin", "Ricoh"),
            ("Kyocera", "Kyocera"),
            ("Lexmark", "Lexmark"),
            ("Konica Minolta", "Konica Minolta"), ("KONICA", "Konica Minolta"),
            ("Sharp", "Sharp"),
            ("OKI", "OKI"), ("OKI Data", "OKI"),
            ("Toshiba", "Toshiba"),
            ("Dell", "Dell")
        };

        /// <summary>
        /// Manufacturer and model of device text: the first manufacturer spelling found as a whole
        /// word, and the text after it up to the first comma or semicolon as the model.
        /// </summary>
        public (string? Manufacturer, string? Model) ParseDeviceInfo(string? sysDescr)
        {
            if (string.IsNullOrWhiteSpace(sysDescr))
            {
                return (null, null);
            }

            foreach (var (alias, manufacturer) in Aliases.OrderByDescending(a => a.Alias.Length))
            {
                var match = Regex.Match(sysDescr, $@"(?<![A-Za-z0-9]){Regex.Escape(alias)}(?![A-Za-z])", RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    continue;
                }

                var rest = sysDescr.Substring(match.Index + match.Length);
                var model = rest.Split(',', ';')[0].Trim(' ', '-', ':');
                return (manufacturer, string.IsNullOrWhiteSpace(model) ? null : model);
            }

            return (null, null);
        }

        public bool IsKnownManufacturer(string? manufacturer)
        {
            return ToCanonicalManufacturer(manufacturer) != null;
        }

        /// <summary>
        /// Canonical name of a manufacturer spelling, ignoring case; null when unknown.
        /// </summary>
        internal static string? ToCanonicalManufacturer(string? manufacturer)
        {
            var name = manufacturer?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            return Aliases
                .Where(a => string.Equals(a.Alias, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a.Manufacturer, name, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Manufacturer)
                .FirstOrDefault();
        }
    }
}
