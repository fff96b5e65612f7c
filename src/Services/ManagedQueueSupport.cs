using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SYDATRA.Services
{
    /// <summary>
    /// Digests that show whether a stored payload was changed.
    /// </summary>
    public static class PayloadIntegrityService
    {
        /// <summary>SHA-256 of the UTF-8 text, as 64 upper-case hex characters.</summary>
        public static string ComputeSha256(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));
        }
    }

    /// <summary>
    /// Writes a UTF-8 file so that readers see the old or the new content, never a part.
    /// </summary>
    public static class AtomicUtf8FileWriter
    {
        /// <summary>
        /// Creates the folder, writes a temporary file beside the target, reads it back, and
        /// moves it over the target. Throws IOException when the read-back differs.
        /// </summary>
        public static async Task WriteAndVerifyAsync(string path, string content)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
            Directory.CreateDirectory(folder);
            var temporary = Path.Combine(folder, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
            try
            {
                await File.WriteAllTextAsync(temporary, content, new UTF8Encoding(false));
                if (await File.ReadAllTextAsync(temporary, Encoding.UTF8) != content)
                {
                    throw new IOException($"파일 쓰기 검증 실패: {path}");
                }

                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
    }

    /// <summary>
    /// Port names of the TCP/IP ports SYDATRA creates: "SYDATRA_" and the printer's address
    /// ("SYDATRA_192.0.2.10"). Callers pass the names upper-cased.
    /// </summary>
    public static class SydatraManagedPortHelper
    {
        private const string ManagedPortPrefix = "SYDATRA_";

        public static bool IsManagedPrinterPort(string portName)
        {
            return !string.IsNullOrWhiteSpace(portName)
                && portName.Trim().StartsWith(ManagedPortPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first IPv4 address in a port name ("IP_192.0.2.10", "SYDATRA_192.0.2.10_1",
        /// "192.0.2.10"), or an empty string.
        /// </summary>
        public static string ExtractIpAddress(string portName)
        {
            var match = Regex.Match(portName ?? string.Empty, @"(?<![\d.])(\d{1,3}(?:\.\d{1,3}){3})(?![\d.]*\d)");
            return match.Success && System.Net.IPAddress.TryParse(match.Groups[1].Value, out _)
                ? match.Groups[1].Value
                : string.Empty;
        }
    }
}
