/*
 * Runs NativeInfParser over INF files in the TestData folder beside the test binaries. The tests
 * cover the class and version fields, model enumeration across architecture-decorated and
 * undecorated sections, AddReg lookup, and the errors raised when a file cannot be opened. Each
 * parser opens one file in its constructor and is disposed by using, yet GetAllModels is handed
 * the same path again. A theory also checks ModelNameNormalizationCompat's conversion of a
 * bus-prefixed hardware id into a maker and model name.
 */
using AlroDor.Core.Models;
using AlroDor.Core.Services;

namespace SYDATRA.Tests;

public class NativeInfParserTests
{
    private static string Inf(string name) => Path.Combine(AppContext.BaseDirectory, "TestData", name);

    [Fact]
    public void ClassAndVersions_FromUtf16File()
    {
        // The file is UTF-16 encoded, so reading it also checks that the parser handles that
        // encoding.
        using var parser = new NativeInfParser(Inf("hp_printer.inf"));

        Assert.Equal(("Printer", "4D36E979-E325-11CE-BFC1-08002BE10318"), parser.GetClassInfo());
        Assert.Equal("61.310.1.25919", parser.GetDriverVersion());
        // GetInfDriverVersion returns the whole DriverVer value, including its date part, while
        // GetDriverVersion keeps only the version number.
        Assert.Equal("06/21/2024, 61.310.1.25919", parser.GetInfDriverVersion());
    }

    [Fact]
    public void GetAllModels_DecoratedSectionsHardwareIdsAndRoles()
    {
        var path = Inf("hp_printer.inf");
        using var parser = new NativeInfParser(path);

        var models = parser.GetAllModels(path);

        // Models come one per line of each architecture section in file order. The second and
        // third entries take their short display name from a hardware id, and the arm64 section
        // repeats the main model.
        Assert.Equal(new[]
        {
            ("HP Color LaserJet Managed MFP E87640 PCL-6", "x64", DriverRole.Printer),
            ("HP Color LaserJet Man", "x64", DriverRole.Printer),
            ("HP Color LaserJet Man", "x64", DriverRole.Printer),
            ("HP Color LaserJet Managed MFP E87640 Fax", "x64", DriverRole.Fax),
            ("HP Color LaserJet MFP FAX", "x64", DriverRole.Fax),
            ("HP Color LaserJet Managed MFP E87640 PCL-6", "arm64", DriverRole.Printer)
        }, models.Select(m => (m.DisplayModelName, m.Architecture, m.DriverRole)));
        Assert.All(models, m => Assert.Equal("HP", m.Manufacturer));
        // A model whose display name comes from a hardware id still keeps the full model name as
        // its SystemDriverName.
        Assert.Equal("HP Color LaserJet Managed MFP E87640 PCL-6", models[1].SystemDriverName);
        // Fax models point to their own install section.
        Assert.Equal("HPE876FAX.Install", models[3].InstallSectionName);
        Assert.All(models, m => Assert.Equal("61.310.1.25919", m.Version));
    }

    [Fact]
    public void GetAllModels_ScannerAndUndecoratedFaxFiles()
    {
        var scannerPath = Inf("epson_scanner.inf");
        var faxPath = Inf("canon_fax.inf");
        using var scannerParser = new NativeInfParser(scannerPath);
        using var faxParser = new NativeInfParser(faxPath);

        var scanner = Assert.Single(scannerParser.GetAllModels(scannerPath)); // a VID/PID hardware id names no model
        var fax = faxParser.GetAllModels(faxPath);

        Assert.Equal(("EPSON WF-M5299 스캐너", "EPSON", DriverRole.Scanner, true), (scanner.DisplayModelName, scanner.Manufacturer, scanner.DriverRole, scanner.IsScanner));
        Assert.Equal(new[] { "Canon FAX Driver", "Canon FAX L170" }, fax.Select(m => m.DisplayModelName));
        // An undecorated section carries no architecture and reports Any.
        Assert.All(fax, m => Assert.Equal(("Any", DriverRole.Fax, "3.1.0.0"), (m.Architecture, m.DriverRole, m.Version)));
    }

    [Fact]
    public void AddRegSectionsAndRegistryEntries()
    {
        using var parser = new NativeInfParser(Inf("hp_printer.inf"));

        // AddReg sections come back in the order the install section lists them.
        var sections = parser.GetAddRegSections("HPE876.Install");
        var entries = parser.GetRegistryEntries("HPE876.Reg");
        var port = Assert.Single(parser.GetRegistryEntries("HPE876.Port.Reg"));

        Assert.Equal(new[] { "HPE876.Reg", "HPE876.Port.Reg" }, sections);
        // The Role column marks which entry holds the IP address and which the port number.
        Assert.Equal(new (string, string, string?, string?, string?)[]
        {
            ("HKR", "PrinterDriverData", "IPAddress", "0.0.0.0", "IP"),
            ("HKR", "PrinterDriverData", "PortNumber", "9100", "Port")
        }, entries.Select(e => (e.Root, e.SubKey, e.ValueName, e.Value, e.Role)));
        Assert.Equal(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\HP Port", port.SubKey);
        Assert.Equal("\"HP\" Port", port.Value);
        // An unknown install section yields an empty list, not an exception.
        Assert.Empty(parser.GetAddRegSections("NoSuch.Install"));
    }

    [Fact]
    public void MissingOrBrokenFile_Throws()
    {
        // Both cases throw the base Exception type; the message carries the error line, which is 0
        // when the file cannot be opened at all.
        var missing = Assert.Throws<Exception>(() => new NativeInfParser(Inf("missing.inf")));
        var broken = Assert.Throws<Exception>(() => new NativeInfParser(Inf("broken.inf")));

        Assert.Equal("Failed to open INF file. Error at line 0", missing.Message);
        Assert.Equal("Failed to open INF file. Error at line 3", broken.Message);
    }

    /// <summary>
    /// The bus prefix is cut off, the last four characters are dropped, the text up to a repeated
    /// maker is removed and underscores become spaces; for example
    /// USBPRINT\HPHP_LaserJet_Pro_M404-M405A3C8 loses A3C8 and one HP and becomes "HP LaserJet Pro
    /// M404-M405". A PCI id or text without a bus prefix gives an empty string.
    /// </summary>
    [Theory]
    [InlineData(@"USBPRINT\HPHP_LaserJet_Pro_M404-M405A3C8", "HP LaserJet Pro M404-M405")]
    [InlineData(@"USBPRINT\Hewlett-PackardHP_La9A2C", "HP La")]
    [InlineData(@"LPTENUM\EPSONEPSON_ET-28101F2B", "EPSON ET-2810")]
    [InlineData(@"USBPRINT\CanoniR-ADV_C35307A1F", "Canon iR-ADV C3530")] // maker not repeated: kept, parted from the model
    [InlineData(@"PCI\VEN_8086&DEV_1234", "")]
    [InlineData("no-bus-prefix", "")]
    public void HardwareIdToModel(string hardwareId, string expected)
    {
        Assert.Equal(expected, ModelNameNormalizationCompat.ParseHardwareIdToModelOrEmpty(hardwareId));
    }
}
