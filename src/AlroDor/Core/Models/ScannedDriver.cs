/*
 * These are plain data holders with no behavior. ScannedDriver gathers one driver package's names,
 * folder and INF paths, version, architecture, supported model names, role and policy data.
 * DriverFolderNode builds a tree in which each node holds child nodes and its own list of
 * ScannedDriver objects. Strings and lists start empty, while ArchiveSha256, ServerId and
 * RegistryConfigs start null.
 */
using System.Collections.Generic;

namespace AlroDor.Core.Models
{
    public class ScannedDriver
    {
        public string Manufacturer { get; set; } = string.Empty;
        public string PrimaryModelName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string FolderName { get; set; } = string.Empty;
        public string PackageFileName { get; set; } = string.Empty;
        public string FolderPath { get; set; } = string.Empty;
        public string InfPath { get; set; } = string.Empty;
        public string SystemDriverName { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Architecture { get; set; } = string.Empty;
        public List<string> SupportedModels { get; set; } = new();
        public string TargetInfFile { get; set; } = string.Empty;
        public string TargetInfPath { get; set; } = string.Empty;
        public string? ArchiveSha256 { get; set; }
        public bool IsRegistered { get; set; }
        public int? ServerId { get; set; }
        public bool SupportsScanner { get; set; }
        public DriverRole DriverRole { get; set; } = DriverRole.Printer;
        public List<DriverExecutablePolicyDto> ExecutablePolicies { get; set; } = new();
        public string? RegistryConfigs { get; set; }
        public bool ExecutablePolicySnapshotComplete { get; set; }
    }

    /// <summary>
    /// This is a recursive node: depth comes only from Children, and IsManufacturer is a flag set
    /// by whoever builds the tree.
    /// </summary>
    public class DriverFolderNode
    {
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public bool IsManufacturer { get; set; }
        public List<DriverFolderNode> Children { get; set; } = new();
        public List<ScannedDriver> Drivers { get; set; } = new();
    }
}
