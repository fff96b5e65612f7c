using System;
using System.Linq;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// Keeps only serial numbers that can identify a device.
    /// </summary>
    public static class PrinterSerialNumberHelper
    {
        private static readonly string[] Placeholders =
        {
            "UNKNOWN", "N/A", "NA", "NONE", "NULL", "DEFAULT", "SERIAL", "SERIALNUMBER", "NOSERIAL"
        };

        /// <summary>
        /// The trimmed serial, or null for blanks, placeholder words, values without a letter or
        /// digit, and values made of one repeated character ("00000000", "XXXXXX").
        /// </summary>
        public static string? NormalizeReliableSerialNumber(string? value)
        {
            var serial = value?.Trim('\0', ' ', '\t', '\r', '\n', '"');
            if (string.IsNullOrEmpty(serial) || serial.Any(char.IsControl))
            {
                return null;
            }

            if (Placeholders.Contains(serial.ToUpperInvariant())
                || !serial.Any(char.IsLetterOrDigit)
                || serial.All(c => char.ToUpperInvariant(c) == char.ToUpperInvariant(serial[0])))
            {
                return null;
            }

            return serial;
        }
    }
}
