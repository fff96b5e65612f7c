/*
 * Finds the scan program's profile file and reads scanner addresses and match texts from it.
 * Candidate executables come from a desktop folder: the target of a shortcut and a default
 * portable path. For each one, data\profiles.xml next to it is parsed and the results are merged
 * into one snapshot. The async methods do their file I/O synchronously and wrap the result in a
 * completed task. Shortcut resolution is injected, so tests can avoid the Windows shell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    public sealed class Naps2ProfileScannerCollector : INaps2ProfileScannerCollector
    {
        /// <summary>
        /// Matches a dotted IPv4 address between word boundaries, with each octet limited to 0–255.
        /// </summary>
        private static readonly Regex Ipv4Regex = new Regex(
            @"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b",
            RegexOptions.Compiled);

        private readonly string _desktopPath;
        private readonly Func<string, string> _shortcutTargetResolver;

        public Naps2ProfileScannerCollector()
            : this(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ResolveShortcutTargetPath)
        {
        }

        public Naps2ProfileScannerCollector(
            string desktopPath,
            Func<string, string> shortcutTargetResolver)
        {
            _desktopPath = desktopPath ?? string.Empty;
            // With no resolver, the shortcut yields nothing and only the default path is checked.
            _shortcutTargetResolver = shortcutTargetResolver ?? (_ => null);
        }

        public Task<HashSet<string>> CollectProfileIpAddressesAsync()
        {
            Naps2ProfileSnapshot snapshot = CollectProfiles();
            return Task.FromResult(snapshot.IpAddresses);
        }

        public Task<Naps2ProfileSnapshot> CollectProfilesAsync()
        {
            return Task.FromResult(CollectProfiles());
        }

        public Task<bool> HasInstalledNaps2Async()
        {
            return Task.FromResult(GetCandidateNaps2ExecutablePaths().Any());
        }

        private Naps2ProfileSnapshot CollectProfiles()
        {
            Naps2ProfileSnapshot snapshot = new Naps2ProfileSnapshot();
            foreach (string executablePath in GetCandidateNaps2ExecutablePaths())
            {
                string? executableDirectory = Path.GetDirectoryName(executablePath);
                // Example: <dir>\NAPS2.Portable.exe is paired with <dir>\data\profiles.xml.
                string profilesPath = Path.Combine(executableDirectory ?? string.Empty, "data", "profiles.xml");
                MergeProfileSnapshot(snapshot, ParseProfileSnapshot(profilesPath));
            }

            return snapshot;
        }

        private IEnumerable<string> GetCandidateNaps2ExecutablePaths()
        {
            // Full paths compared case-insensitively, so a shortcut that points at the default
            // executable is parsed only once.
            HashSet<string> candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string candidateDesktopFolder = Path.Combine(_desktopPath, "프린터 및 스캔");
            string scanShortcutPath = Path.Combine(candidateDesktopFolder, "스캔.lnk");
            string defaultNaps2Path = Path.Combine(candidateDesktopFolder, "Naps2", "NAPS2.Portable.exe");

            if (File.Exists(scanShortcutPath))
            {
                string shortcutTarget = _shortcutTargetResolver(scanShortcutPath);
                // The target must be non-blank, end in .exe and exist.
                if (!string.IsNullOrWhiteSpace(shortcutTarget) &&
                    shortcutTarget.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(shortcutTarget))
                {
                    candidates.Add(Path.GetFullPath(shortcutTarget));
                }
            }

            if (File.Exists(defaultNaps2Path))
            {
                candidates.Add(Path.GetFullPath(defaultNaps2Path));
            }

            return candidates;
        }

        public static HashSet<string> ParseProfileIpAddresses(string profilesPath)
        {
            return ParseProfileSnapshot(profilesPath).IpAddresses;
        }

        public static Naps2ProfileSnapshot ParseProfileSnapshot(string profilesPath)
        {
            Naps2ProfileSnapshot snapshot = new Naps2ProfileSnapshot();
            // A missing file gives an empty snapshot, not an error.
            if (string.IsNullOrWhiteSpace(profilesPath) || !File.Exists(profilesPath))
            {
                return snapshot;
            }

            XDocument document;
            // Malformed XML also gives an empty snapshot.
            try
            {
                document = XDocument.Load(profilesPath);
            }
            catch
            {
                return snapshot;
            }

            // Every ScanProfile element at any depth is read.
            foreach (XElement profile in document.Descendants("ScanProfile"))
            {
                string? normalizedIp = ExtractProfileIp(profile);
                if (!string.IsNullOrWhiteSpace(normalizedIp))
                {
                    // An extracted IP goes into both sets, so it can be matched as text too.
                    snapshot.IpAddresses.Add(normalizedIp);
                    snapshot.MatchTexts.Add(normalizedIp);
                }

                // Names and IDs are added even when an IP was found.
                AddProfileMatchText(snapshot, profile.Element("DisplayName")?.Value);
                AddProfileMatchText(snapshot, profile.Element("Device")?.Element("Name")?.Value);
                AddProfileMatchText(snapshot, profile.Element("Device")?.Element("ID")?.Value);
            }

            return snapshot;
        }

        /// <summary>
        /// The scanner IPv4 address of one ScanProfile element, or an empty string.
        /// </summary>
        public static string ExtractProfileIp(XElement profile)
        {
            // Order of precedence: connection URI, then display name, then an "escl-ip:" device
            // ID.
            string ip = ExtractIpFromConnectionUri(profile);

            if (string.IsNullOrWhiteSpace(ip))
            {
                ip = ExtractIpFromDisplayName(profile);
            }

            if (string.IsNullOrWhiteSpace(ip))
            {
                ip = ExtractIpFromDeviceId(profile);
            }

            // Normalizing again turns a null from the helpers into an empty string.
            return NormalizeIp(ip);
        }

        private static void AddProfileMatchText(Naps2ProfileSnapshot snapshot, string value)
        {
            string normalized = NormalizeMatchText(value);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                snapshot.MatchTexts.Add(normalized);
            }
        }

        private static string NormalizeMatchText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string normalized = value.Trim();
            // Example: "(스캐너) Office" becomes "Office".
            if (normalized.StartsWith("(스캐너)", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("(스캐너)".Length).TrimStart();
            }

            return normalized;
        }

        private static void MergeProfileSnapshot(Naps2ProfileSnapshot target, Naps2ProfileSnapshot source)
        {
            // IpAddresses is a set, so duplicate addresses across executables collapse.
            foreach (string ip in source.IpAddresses)
            {
                target.IpAddresses.Add(ip);
            }

            foreach (string matchText in source.MatchTexts)
            {
                target.MatchTexts.Add(matchText);
            }
        }

        private static string ExtractIpFromConnectionUri(XElement profile)
        {
            string? connectionUri = profile.Element("Device")?.Element("ConnectionUri")?.Value;
            if (string.IsNullOrWhiteSpace(connectionUri))
            {
                return null;
            }

            if (Uri.TryCreate(connectionUri.Trim(), UriKind.Absolute, out Uri uri))
            {
                return NormalizeIp(uri.Host);
            }

            return NormalizeIp(connectionUri);
        }

        private static string ExtractIpFromDisplayName(XElement profile)
        {
            string displayName = profile.Element("DisplayName")?.Value;
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }

            Match match = Ipv4Regex.Match(displayName);
            if (!match.Success)
            {
                return null;
            }

            return NormalizeIp(match.Value);
        }

        private static string ExtractIpFromDeviceId(XElement profile)
        {
            string deviceId = profile.Element("Device")?.Element("ID")?.Value;
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return null;
            }

            if (deviceId.StartsWith("escl-ip:", StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeIp(deviceId.Substring("escl-ip:".Length));
            }

            return null;
        }

        private static string NormalizeIp(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                return string.Empty;
            }

            string trimmedIp = ip.Trim();
            // Pulls the first IPv4 address out of surrounding text before parsing.
            Match match = Ipv4Regex.Match(trimmedIp);
            if (match.Success)
            {
                trimmedIp = match.Value;
            }

            if (!IPAddress.TryParse(trimmedIp, out IPAddress parsed))
            {
                return string.Empty;
            }

            // IPv6 and other families are rejected.
            if (parsed.AddressFamily != AddressFamily.InterNetwork)
            {
                return string.Empty;
            }

            // The parsed address's canonical text, so equal addresses compare equal as strings.
            return parsed.ToString();
        }

        private static string ResolveShortcutTargetPath(string shortcutPath)
        {
            object shell = null;
            object shortcut = null;

            try
            {
                // The shell COM object is late-bound by ProgID, so no interop reference is needed;
                // a missing ProgID gives null.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    return null;
                }

                shell = Activator.CreateInstance(shellType);
                if (shell == null)
                {
                    return null;
                }

                // CreateShortcut opens the existing .lnk, so its target can be read.
                shortcut = shellType.InvokeMember(
                    "CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shell,
                    new object[] { shortcutPath });

                if (shortcut == null)
                {
                    return null;
                }

                object targetPathValue = shortcut.GetType().InvokeMember(
                    "TargetPath",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    shortcut,
                    null);

                string targetPath = targetPathValue as string;
                // The trimmed target path, or null when it is blank.
                return string.IsNullOrWhiteSpace(targetPath) ? null : targetPath.Trim();
            }
            catch
            {
                // Any COM or reflection failure counts as "no target".
                return null;
            }
            finally
            {
                // Releases the COM objects on every path, including early returns and exceptions.
                if (shortcut != null && Marshal.IsComObject(shortcut))
                {
                    Marshal.FinalReleaseComObject(shortcut);
                }

                if (shell != null && Marshal.IsComObject(shell))
                {
                    Marshal.FinalReleaseComObject(shell);
                }
            }
        }
    }
}
