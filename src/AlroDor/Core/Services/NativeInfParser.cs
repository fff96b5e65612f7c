/*
 * Opens one INF through SetupAPI and reads its Version, Manufacturer, model, Strings and AddReg
 * sections into managed objects. The constructor opens the handle and fills the Strings table
 * first, because every GetField call replaces %name% references from that table. GetAllModels
 * walks each Manufacturer line to its decorated and undecorated model sections.
 * ParseModelsInSection turns each model line into one DriverInfo, plus one more per hardware ID
 * that maps to a different model name. GetAddRegSections and GetRegistryEntries read registry
 * directives from an install section, and all methods share one handle that stays open until
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// Reads the models of a driver INF file through SetupAPI:
    /// 1. every driver (printer or scanner) resolves the INF's variable references (such as %HPDevCat%);
    /// 2. the real names (Mfg, DeviceDesc, ServiceDesc) come from the Strings section.
    /// </summary>
    public class NativeInfParser : IDisposable
    {
        /// <summary>
        /// Passed to SetupOpenInfFileW so that only Windows-4 style INFs open; the class argument
        /// is null, so any setup class is accepted.
        /// </summary>
        private const uint INF_STYLE_WIN4 = 0x00000002;
        private const uint ALIGN_8 = 8;

        /// <summary>
        /// CharSet.Unicode makes strings marshal as UTF-16 for the W entry points, and SetLastError
        /// keeps the Win32 error available after each call.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupOpenInfFileW(string FileName, string InfClass, uint InfStyle, out uint ErrorLine);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern void SetupCloseInfFile(IntPtr InfHandle);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupFindFirstLineW(IntPtr InfHandle, [MarshalAs(UnmanagedType.LPWStr)] string Section, [MarshalAs(UnmanagedType.LPWStr)] string Key, ref INFCONTEXT Context);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupFindNextLine(ref INFCONTEXT ContextIn, ref INFCONTEXT ContextOut);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupGetStringFieldW(ref INFCONTEXT Context, uint FieldIndex, StringBuilder ReturnBuffer, uint ReturnBufferSize, out uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern uint SetupGetFieldCount(ref INFCONTEXT Context);

        /// <summary>
        /// Every reader method uses this SetupAPI handle, and Dispose sets it back to zero.
        /// </summary>
        private IntPtr _hInf = IntPtr.Zero;
        // The Strings section, used to resolve %Variable% references.
        private Dictionary<string, string> _strings = new(StringComparer.OrdinalIgnoreCase);

        public NativeInfParser(string infPath)
        {
            // ErrorLine reports where SetupAPI stopped when the file cannot be parsed; it is used
            // only in the exception text.
            _hInf = SetupOpenInfFileW(infPath, null, INF_STYLE_WIN4, out uint errorLine);
            // SetupAPI signals failure with INVALID_HANDLE_VALUE (-1), and zero is rejected too,
            // so a constructed instance always holds an open handle.
            if (_hInf == IntPtr.Zero || _hInf == (IntPtr)(-1))
                throw new Exception($"Failed to open INF file. Error at line {errorLine}");
            
            // This must run before any GetField call, since GetField resolves %name% references
            // against _strings. The Strings section itself is read with GetFieldRaw, so its values
            // are stored unresolved.
            ParseStrings();
        }

        /// <summary>
        /// Returns the Version section's Class and ClassGuid, each empty when its key is absent.
        /// </summary>
        public (string ClassName, string ClassGuid) GetClassInfo()
        {
            string cls = string.Empty, guid = string.Empty;
            INFCONTEXT ctx = new INFCONTEXT();
            if (SetupFindFirstLineW(_hInf, "Version", "Class", ref ctx))
                cls = GetField(ref ctx, 1);
            // The same context is reused here, so if ClassGuid is missing, the Class found by the
            // first lookup is still returned, and only the surrounding braces are removed from the
            // GUID.
            if (SetupFindFirstLineW(_hInf, "Version", "ClassGuid", ref ctx))
                guid = GetField(ref ctx, 1).Trim('{', '}');
            return (cls, guid);
        }

        /// <summary>
        /// The driver version number alone: the X.X.X.X part of Version.DriverVer.
        /// </summary>
        public string GetDriverVersion()
        {
            INFCONTEXT ctx = new INFCONTEXT();
            if (SetupFindFirstLineW(_hInf, "Version", "DriverVer", ref ctx))
            {
                // Field 1 is the first field after the key; SetupAPI splits the line at commas, so
                // normally field 1 holds a date and field 2 the version.
                string raw = GetField(ref ctx, 1);
                // Handles a field 1 that still contains a comma, for example after a %name%
                // reference expands to date and version together; the text after the first comma
                // is returned.
                if (raw.Contains(","))
                {
                    var parts = raw.Split(',');
                    if (parts.Length > 1) return parts[1].Trim();
                }
                if (SetupGetFieldCount(ref ctx) > 1)
                {
                    string version = GetField(ref ctx, 2);
                    if (!string.IsNullOrEmpty(version)) return version;
                }
                return raw;
            }
            return string.Empty;
        }

        /// <summary>
        /// The INF's whole driver version text (all of Version.DriverVer).
        /// </summary>
        public string GetInfDriverVersion()
        {
            INFCONTEXT ctx = new INFCONTEXT();
            if (SetupFindFirstLineW(_hInf, "Version", "DriverVer", ref ctx))
            {
                uint fieldCount = SetupGetFieldCount(ref ctx);
                var parts = new List<string>();
                for (uint i = 1; i <= fieldCount; i++)
                {
                    string val = GetField(ref ctx, i).Trim();
                    if (!string.IsNullOrWhiteSpace(val))
                        parts.Add(val);
                }
                return string.Join(", ", parts);
            }
            return string.Empty;
        }

        /// <summary>
        /// infPath is copied into every result instead of being read from the handle. The method
        /// returns an empty list when the INF has no Manufacturer section.
        /// </summary>
        public List<DriverInfo> GetAllModels(string infPath)
        {
            var driverInfos = new List<DriverInfo>();
            string driverVersion = GetDriverVersion();
            string infDriverVersion = GetInfDriverVersion();
            
            // The INF's class helps decide: an Image class INF holds scanners.
            bool isImageClass = string.Equals(GetClassInfo().ClassName, "Image", StringComparison.OrdinalIgnoreCase);

            INFCONTEXT ctx = new INFCONTEXT();
            // A null key visits every line of the section, and SetupFindNextLine with the same
            // context in and out advances it in place until the section ends.
            if (SetupFindFirstLineW(_hInf, "Manufacturer", null, ref ctx))
            {
                do
                {
                    // A Manufacturer line such as %Mfg% = MfgModels, NTamd64, NTx86 gives the
                    // display name in field 0, the models section name in field 1, and the target
                    // decorations from field 2 on.
                    string mfrName = GetField(ref ctx, 0);
                    string mfrSectionKey = GetField(ref ctx, 1);
                    uint totalFields = SetupGetFieldCount(ref ctx);
                    
                    // Inside a do-while, continue jumps to the SetupFindNextLine condition, so a
                    // line without a models section is skipped, not retried.
                    if (string.IsNullOrEmpty(mfrSectionKey)) continue;

                    // Whether this manufacturer's section holds scanners.
                    bool sectionIsScanner = isImageClass || mfrSectionKey.Contains("Scanner", StringComparison.OrdinalIgnoreCase) || mfrSectionKey.Contains("WIA", StringComparison.OrdinalIgnoreCase);

                    // Only whether this set is empty matters: it shows whether any decoration
                    // named a known architecture, since ParseArchitecture returns Any for
                    // decorations such as plain NT.
                    var architecturesSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (uint i = 2; i <= totalFields; i++)
                    {
                        string archKey = GetField(ref ctx, i);
                        if (!string.IsNullOrEmpty(archKey))
                        {
                            string arch = ParseArchitecture(archKey);
                            if (!string.Equals(arch, "Any", StringComparison.OrdinalIgnoreCase)) architecturesSet.Add(arch);
                        }
                    }

                    // The count is taken per manufacturer, so the fallback below judges only this
                    // manufacturer's decorated sections.
                    int countBefore = driverInfos.Count;
                    for (uint i = 2; i <= totalFields; i++)
                    {
                        string archKey = GetField(ref ctx, i);
                        if (!string.IsNullOrEmpty(archKey))
                        {
                            // For the example line this parses MfgModels.NTamd64 and
                            // MfgModels.NTx86; a section that does not exist simply adds nothing.
                            string fullSectionName = $"{mfrSectionKey}.{archKey}";
                            ParseModelsInSection(fullSectionName, mfrName, driverInfos, infPath, driverVersion, infDriverVersion, sectionIsScanner);
                        }
                    }

                    bool anyMatch = driverInfos.Count > countBefore;
                    // The undecorated MfgModels section is read when no decoration was recognized
                    // or the decorated sections added nothing. With a decoration like NT it is
                    // read even if decorated sections added models, so the same model can appear
                    // twice.
                    if (architecturesSet.Count == 0 || !anyMatch)
                        ParseModelsInSection(mfrSectionKey, mfrName, driverInfos, infPath, driverVersion, infDriverVersion, sectionIsScanner);

                } while (SetupFindNextLine(ref ctx, ref ctx));
            }
            return driverInfos;
        }

        /// <summary>
        /// isScanner is the verdict for the whole manufacturer; ResolveDriverRole can still make a
        /// single line a Scanner because of its own name.
        /// </summary>
        private void ParseModelsInSection(string sectionName, string mfrName, List<DriverInfo> driverInfos, string infPath, string driverVersion, string infDriverVersion, bool isScanner)
        {
            INFCONTEXT ctx = new INFCONTEXT();
            if (SetupFindFirstLineW(_hInf, sectionName, null, ref ctx))
            {
                do
                {
                    // In a model line such as %ModelName% = InstallSec, HWID1, HWID2, field 0 is
                    // the model name with variables resolved, field 1 the install section, and
                    // fields 2 and up the hardware IDs.
                    string rawModelName = GetField(ref ctx, 0);
                    string installSection = GetField(ref ctx, 1);
                    uint totalFields = SetupGetFieldCount(ref ctx);

                    // Lines with no name, or whose name matches IsIgnoredItem, add no entry at
                    // all, not even for their hardware IDs.
                    if (!string.IsNullOrEmpty(rawModelName) && !IsIgnoredItem(rawModelName))
                    {
                        // The architecture comes from the section name, so every model in an
                        // undecorated section is tagged Any.
                        string arch = ParseArchitecture(sectionName);
                        var role = ResolveDriverRole(rawModelName, installSection, isScanner);
                        bool currentIsScanner = role == DriverRole.Scanner;
                        driverInfos.Add(new DriverInfo
                        {
                            DisplayModelName = rawModelName,
                            SystemDriverName = rawModelName,
                            InstallSectionName = installSection,
                            Architecture = arch,
                            Manufacturer = mfrName,
                            InfPath = infPath,
                            Version = driverVersion,
                            InfDriverVersion = infDriverVersion,
                            IsScanner = currentIsScanner,
                            DriverRole = role
                        });

                        // Each hardware ID may add another entry that shows a different model name
                        // but keeps SystemDriverName as the line's raw name, so it installs the
                        // same driver.
                        for (uint i = 2; i <= totalFields; i++)
                        {
                            string hardwareId = GetField(ref ctx, i);
                            if (!string.IsNullOrEmpty(hardwareId))
                            {
                                // Hardware IDs containing FAX are skipped unless the line itself
                                // resolved to Fax, which keeps fax IDs out of printer and scanner
                                // entries.
                                if (role != DriverRole.Fax && hardwareId.Contains("FAX", StringComparison.OrdinalIgnoreCase)) continue;
                                string realModelName = ParseHardwareIdToModel(hardwareId);
                                // An empty parse result, or one equal to the raw name ignoring
                                // case, adds nothing, so the primary entry is not repeated.
                                if (!string.IsNullOrEmpty(realModelName) && !string.Equals(realModelName, rawModelName, StringComparison.OrdinalIgnoreCase))
                                {
                                    driverInfos.Add(new DriverInfo
                                    {
                                        DisplayModelName = realModelName,
                                        SystemDriverName = rawModelName,
                                        InstallSectionName = installSection,
                                        Architecture = arch,
                                        Manufacturer = mfrName,
                                        InfPath = infPath,
                                        Version = driverVersion,
                                        InfDriverVersion = infDriverVersion,
                                        IsScanner = currentIsScanner,
                                        DriverRole = role
                                    });
                                }
                            }
                        }
                    }
                } while (SetupFindNextLine(ref ctx, ref ctx));
            }
        }

        /// <summary>
        /// The scanner tests run first, so a name containing both WIA and FAX resolves to Scanner.
        /// </summary>
        private static DriverRole ResolveDriverRole(string systemDriverName, string installSection, bool isScanner)
        {
            if (isScanner ||
                systemDriverName.Contains("Scanner", StringComparison.OrdinalIgnoreCase) ||
                systemDriverName.Contains("Imaging", StringComparison.OrdinalIgnoreCase) ||
                systemDriverName.Contains("WIA", StringComparison.OrdinalIgnoreCase))
            {
                return DriverRole.Scanner;
            }

            // Reached only when no scanner test matched, and installSection is checked only here;
            // a printer model whose install section name contains FAX becomes Fax.
            if (systemDriverName.Contains("FAX", StringComparison.OrdinalIgnoreCase) ||
                installSection.Contains("FAX", StringComparison.OrdinalIgnoreCase))
            {
                return DriverRole.Fax;
            }

            return DriverRole.Printer;
        }

        /// <summary>
        /// Reads a field with variables resolved, for every section except Strings; returns empty
        /// when the field is missing or empty.
        /// </summary>
        private string GetField(ref INFCONTEXT context, uint index)
        {
            // The first call, with a null buffer, only asks for the size, which counts the
            // terminating null, so a size of 1 means an empty field.
            if (!SetupGetStringFieldW(ref context, index, null, 0, out uint size) || size <= 1) return string.Empty;
            var sb = new StringBuilder((int)size);
            if (SetupGetStringFieldW(ref context, index, sb, size, out _))
            {
                string raw = sb.ToString();
                // Everything from the first null character on is cut away before substitution.
                int nullIdx = raw.IndexOf('\0');
                if (nullIdx != -1) raw = raw.Substring(0, nullIdx);
                // Variables are replaced before trimming, so leading or trailing whitespace
                // brought in by a Strings value is trimmed as well.
                return ReplaceVariables(raw).Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Later duplicates of a key overwrite earlier ones, and keys compare without case, so
        /// %MFG% and %mfg% find the same value.
        /// </summary>
        private void ParseStrings()
        {
            INFCONTEXT ctx = new INFCONTEXT();
            if (SetupFindFirstLineW(_hInf, "Strings", null, ref ctx))
            {
                do
                {
                    string key = GetFieldRaw(ref ctx, 0);
                    string val = GetFieldRaw(ref ctx, 1);
                    // Entries with an empty key or an empty value are not stored, so references to
                    // them stay unreplaced.
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(val)) _strings[key] = val;
                } while (SetupFindNextLine(ref ctx, ref ctx));
            }
        }

        /// <summary>
        /// Uses the same two-call read as GetField but does no %name% substitution, and removes
        /// surrounding double quotes so a quoted Strings value is stored without them.
        /// </summary>
        private string GetFieldRaw(ref INFCONTEXT context, uint index)
        {
            if (!SetupGetStringFieldW(ref context, index, null, 0, out uint size) || size <= 1) return string.Empty;
            var sb = new StringBuilder((int)size);
            if (SetupGetStringFieldW(ref context, index, sb, size, out _))
            {
                string raw = sb.ToString();
                int nullIdx = raw.IndexOf('\0');
                if (nullIdx != -1) raw = raw.Substring(0, nullIdx);
                return raw.Trim().Trim('"');
            }
            return string.Empty;
        }

        private string ReplaceVariables(string text)
        {
            if (string.IsNullOrEmpty(text) || !text.Contains("%")) return text;
            string result = text;
            // Matches are taken from the original text, so a replacement value that itself
            // contains %name% is not expanded again, and unknown names stay as written. For
            // example, %Mfg% Model 100 with Mfg mapped to Maker becomes Maker Model 100.
            var matches = Regex.Matches(text, @"%([^%]+)%");
            foreach (Match m in matches)
            {
                string key = m.Groups[1].Value;
                // Replace swaps every occurrence of the token, so a name used twice is fully
                // handled on its first match, and the later match finds nothing left to replace.
                if (_strings.TryGetValue(key, out var val)) result = result.Replace(m.Value, val);
            }
            return result;
        }

        /// <summary>
        /// A case-insensitive substring test on the model name: for example, Status Monitor or
        /// Setup Utility is dropped. UI counts only when a space follows it.
        /// </summary>
        private bool IsIgnoredItem(string name)
        {
            string up = name.ToUpper();
            return up.Contains("UTILITY") || up.Contains("MONITOR") || up.Contains("STATUS") || up.Contains("SETUP") || up.Contains("SOFTWARE") || up.Contains("UI ") || up.Contains("LANGUAGE PACK");
        }
        /// <summary>
        /// Tests run in the order amd64, arm64, x86, and the first match wins. NTamd64 gives x64,
        /// NTarm64 gives arm64, NTx86 gives x86, and anything else, such as NT or an undecorated
        /// name, gives Any.
        /// </summary>
        private string ParseArchitecture(string sectionName)
        {
            if (sectionName.Contains("amd64", StringComparison.OrdinalIgnoreCase)) return "x64";
            if (sectionName.Contains("arm64", StringComparison.OrdinalIgnoreCase)) return "arm64";
            if (sectionName.Contains("x86", StringComparison.OrdinalIgnoreCase)) return "x86";
            return "Any";
        }
        /// <summary>
        /// Hardware-ID parsing is handed to ModelNameNormalizationCompat, and ParseModelsInSection
        /// treats an empty result as meaning no alias.
        /// </summary>
        private string ParseHardwareIdToModel(string hardwareId) => ModelNameNormalizationCompat.ParseHardwareIdToModelOrEmpty(hardwareId);
        private static string CleanManufacturerPrefix(string modelPart) => ModelNameNormalizationCompat.CleanManufacturerPrefix(modelPart);
        private static string NormalizeUnderscores(string text) => ModelNameNormalizationCompat.NormalizeUnderscores(text);
        /// <summary>
        /// Reads the first AddReg line found in the install section and returns the section names
        /// it lists, resolved like other fields; the list is empty when the section or key is
        /// absent.
        /// </summary>
        public List<string> GetAddRegSections(string installSection)
        {
            var sections = new List<string>();
            INFCONTEXT ctx = new INFCONTEXT();
            if (SetupFindFirstLineW(_hInf, installSection, "AddReg", ref ctx))
            {
                uint totalFields = SetupGetFieldCount(ref ctx);
                for (uint i = 1; i <= totalFields; i++)
                {
                    string val = GetField(ref ctx, i);
                    if (!string.IsNullOrEmpty(val)) sections.Add(val);
                }
            }
            return sections;
        }

        /// <summary>
        /// Holds one AddReg directive: root, subkey, value name and value as read from the line,
        /// plus Role, a tag set by GetRegistryEntries.
        /// </summary>
        public class RegEntry
        {
            public string Root { get; set; } = string.Empty;
            public string SubKey { get; set; } = string.Empty;
            public string? ValueName { get; set; }
            public uint Flags { get; set; }
            public string? Value { get; set; }
            public string? Role { get; set; }
        }

        /// <summary>
        /// AddReg lines run root, subkey, value name, flags, value. Fields 1, 2, 3 and 5 are read,
        /// and the value name and value stay null when the line is too short for them.
        /// </summary>
        public List<RegEntry> GetRegistryEntries(string addRegSection)
        {
            var entries = new List<RegEntry>();
            INFCONTEXT ctx = new INFCONTEXT();
            if (SetupFindFirstLineW(_hInf, addRegSection, null, ref ctx))
            {
                do
                {
                    uint totalFields = SetupGetFieldCount(ref ctx);
                    // A line with fewer than two fields cannot name a subkey; continue moves on to
                    // the next line.
                    if (totalFields < 2) continue;
                    var entry = new RegEntry
                    {
                        Root = GetField(ref ctx, 1),
                        SubKey = GetField(ref ctx, 2),
                        ValueName = totalFields >= 3 ? GetField(ref ctx, 3) : null,
                        Value = totalFields >= 5 ? GetField(ref ctx, 5) : null
                    };
                    // The entry's role, told by its value name.
                    if (!string.IsNullOrEmpty(entry.ValueName))
                    {
                        string lowVal = entry.ValueName.ToLower();
                        // The test for address covers both longer names, so any value name
                        // containing address is tagged IP, and it takes priority over port:
                        // PortAddress becomes IP, while PortNumber becomes Port.
                        if (lowVal.Contains("ipaddress") || lowVal.Contains("networkaddress") || lowVal.Contains("address")) entry.Role = "IP";
                        else if (lowVal.Contains("port")) entry.Role = "Port";
                    }
                    // Entries without a subkey are built but never added.
                    if (!string.IsNullOrEmpty(entry.SubKey)) entries.Add(entry);
                } while (SetupFindNextLine(ref ctx, ref ctx));
            }
            return entries;
        }
        public void Dispose()
        {
            // The handle is reset to zero, so a second Dispose call does nothing.
            if (_hInf != IntPtr.Zero && _hInf != (IntPtr)(-1)) { SetupCloseInfFile(_hInf); _hInf = IntPtr.Zero; }
        }

        /// <summary>
        /// Mirrors SetupAPI's INFCONTEXT: two pointers, then section and line indices. Callers only
        /// create it and pass it by ref, never reading its fields.
        /// </summary>
        private struct INFCONTEXT
        {
            public IntPtr Inf;
            public IntPtr CurrentInf;
            public uint Section;
            public uint Line;
        }
    }
}
