using System;
using System.Collections.Generic;

namespace SYDATRA.Services
{
    /// <summary>
    /// What the NAPS2 scan profiles name: scanner IP addresses, and texts (addresses and device
    /// names) to match installed scanners against.
    /// </summary>
    public class Naps2ProfileSnapshot
    {
        public HashSet<string> IpAddresses { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> MatchTexts { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
