/*
 * Holds one model entry read from a driver INF. Every string starts empty rather than null, and
 * DriverRole starts as Printer until a parser sets it.
 */
namespace AlroDor.Core.Models
{
    public class DriverInfo
    {
        public string DisplayModelName { get; set; } = string.Empty;
        public string SystemDriverName { get; set; } = string.Empty;
        public string InfPath { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string InfDriverVersion { get; set; } = string.Empty;
        public string Architecture { get; set; } = string.Empty;
        public string InstallSectionName { get; set; } = string.Empty;
        public bool IsScanner { get; set; }
        public DriverRole DriverRole { get; set; } = DriverRole.Printer;

        /// <summary>
        /// Printing or listing the object shows only DisplayModelName, which is empty if it was
        /// never set.
        /// </summary>
        public override string ToString() => DisplayModelName;
    }
}
