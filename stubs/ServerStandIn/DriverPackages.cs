// Driver packages of the server stand-in: GET /drivers/<manufacturer folder>/<file>.zip answers a
// zip built from the folder data/drivers/<manufacturer folder>/<file name without .zip>/ (INF files
// and a dummy binary); the NAPS2 package is zipped from data/naps2/ the same way. Not the real
// driver server.
using System.IO.Compression;

namespace ServerStandIn;

public static class DriverPackages
{
    /// <summary>The zip of the package, or null when the data holds none of that name.</summary>
    public static byte[]? Build(string dataFolder, string relativePath)
    {
        var parts = relativePath.Split('/');
        if (parts.Length != 2 || !parts[1].EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || parts.Any(p => p is "" or "." or ".."))
            return null;
        var manufacturer = FindIgnoringCase(Path.Combine(dataFolder, "drivers"), parts[0]);
        var package = manufacturer == null ? null : FindIgnoringCase(manufacturer, Path.GetFileNameWithoutExtension(parts[1]));
        return package == null ? null : Zip(package);
    }

    /// <summary>The files of a folder, zipped with their paths inside it.</summary>
    public static byte[] Zip(string package)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var file in Directory.GetFiles(package, "*", SearchOption.AllDirectories).Order())
                zip.CreateEntryFromFile(file, Path.GetRelativePath(package, file).Replace('\\', '/'));
        }
        return buffer.ToArray();
    }

    private static string? FindIgnoringCase(string folder, string name) =>
        Directory.Exists(folder)
            ? Directory.GetDirectories(folder).FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase))
            : null;
}
