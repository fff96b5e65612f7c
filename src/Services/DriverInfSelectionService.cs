using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using AlroDor.Core.Services;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Finds, in an extracted driver package, the INF and the driver name to install for a
    /// printer or scanner, reading the INFs with NativeInfParser.
    /// </summary>
    public class DriverInfSelectionService : IDriverInfSelectionService
    {
        /// <summary>
        /// The INF the server names (its path in the package, else its file name), else every INF
        /// of the package. In them, the first model of the wanted role whose driver name is the
        /// server's, else whose model name is the server's or the printer's model. Two empty
        /// strings when none fits.
        /// </summary>
        public Task<(string, string)> FindDriverInfAsync(
            string extractFolder,
            string printerModel,
            bool useCompatibility = false,
            string? primaryNameFromDb = null,
            string? systemNameFromDb = null,
            string? targetInfFile = null,
            string? targetInfPath = null,
            DriverRole desiredRole = DriverRole.Printer)
        {
            var allInfs = Directory.Exists(extractFolder)
                ? Directory.GetFiles(extractFolder, "*.inf", SearchOption.AllDirectories)
                : Array.Empty<string>();
            var targetPath = string.IsNullOrWhiteSpace(targetInfPath) ? null : Path.Combine(extractFolder, targetInfPath.Replace('\\', '/'));
            var candidates = targetPath != null && File.Exists(targetPath)
                ? new[] { targetPath }
                : allInfs.Where(path => string.Equals(Path.GetFileName(path), targetInfFile, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (candidates.Length == 0)
            {
                candidates = allInfs;
            }

            var models = new List<DriverInfo>();
            foreach (var inf in candidates)
            {
                try
                {
                    using var parser = new NativeInfParser(inf);
                    models.AddRange(parser.GetAllModels(inf).Where(m => m.DriverRole == desiredRole));
                }
                catch (Exception)
                {
                    // An INF that does not open is passed over.
                }
            }

            var match = models.FirstOrDefault(m => Same(m.SystemDriverName, systemNameFromDb))
                ?? models.FirstOrDefault(m => Same(m.DisplayModelName, primaryNameFromDb) || Same(m.DisplayModelName, printerModel))
                ?? models.FirstOrDefault(m => Same(DriverHelper.NormalizeModelNamePreservingCase(m.DisplayModelName), DriverHelper.NormalizeModelNamePreservingCase(printerModel)));
            return Task.FromResult(match == null ? (string.Empty, string.Empty) : (match.InfPath, match.SystemDriverName));
        }

        private static bool Same(string? left, string? right) =>
            !string.IsNullOrWhiteSpace(right) && string.Equals(left?.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
