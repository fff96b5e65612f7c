using System;

namespace SYDATRA.Helpers
{
    /// <summary>
    /// Queue-name rules: SYDATRA names the queues it installs "SYDATRA_" and the printer name.
    /// </summary>
    public static class PrinterOptionHelper
    {
        private const string SydatraQueuePrefix = "SYDATRA_";

        /// <summary>The name without the SYDATRA queue prefix, any letter case, trimmed.</summary>
        public static string RemoveSydatraQueuePrefix(string name)
        {
            var trimmed = (name ?? string.Empty).Trim();
            return trimmed.StartsWith(SydatraQueuePrefix, StringComparison.OrdinalIgnoreCase)
                ? trimmed.Substring(SydatraQueuePrefix.Length).Trim()
                : trimmed;
        }
    }
}
