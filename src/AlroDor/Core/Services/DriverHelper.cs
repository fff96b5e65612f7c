using System.Linq;
using System.Text.RegularExpressions;

namespace AlroDor.Core.Services;

/// <summary>
/// Model-name rules shared by driver matching.
/// </summary>
public static class DriverHelper
{
    /// <summary>
    /// The model without a leading manufacturer name ("HP", "EPSON", ...), with underscores as
    /// spaces and runs of white space folded; letter case is kept.
    /// </summary>
    public static string NormalizeModelNamePreservingCase(string model)
    {
        var words = Regex.Replace((model ?? string.Empty).Replace('_', ' '), @"\s+", " ").Trim().Split(' ');
        if (words.Length > 1 && PrinterModelParsingService.ToCanonicalManufacturer(words[0]) != null)
        {
            words = words.Skip(1).ToArray();
        }

        return string.Join(" ", words);
    }
}
