using System;
using System.IO;
using System.Text.Json;

namespace SYDATRA.Config
{
    /// <summary>
    /// The server addresses, read once from SYDATRA.settings.json beside the program; a missing
    /// file or value keeps the catalog host's defaults.
    /// </summary>
    public static class ServerConfig
    {
        public const string SettingsFileName = "SYDATRA.settings.json";
        private const string DefaultApiBaseUrl = "https://driver-catalog.example/";

        private static readonly Lazy<Settings> Current = new(() => Load(Path.Combine(AppContext.BaseDirectory, SettingsFileName)));

        /// <summary>The API server (catalog, sign-in, backups, notices, direct install), ending in '/'.</summary>
        public static string ApiBaseUrl => Current.Value.ApiBaseUrl!;

        /// <summary>Where driver packages are downloaded from: base / manufacturer folder / file.</summary>
        public static string DriverDownloadBaseUrl => Current.Value.DriverDownloadBaseUrl!;

        private static Settings Load(string path)
        {
            var settings = File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings() : new Settings();
            settings.ApiBaseUrl = string.IsNullOrWhiteSpace(settings.ApiBaseUrl) ? DefaultApiBaseUrl : settings.ApiBaseUrl.TrimEnd('/') + "/";
            settings.DriverDownloadBaseUrl = string.IsNullOrWhiteSpace(settings.DriverDownloadBaseUrl) ? settings.ApiBaseUrl + "drivers" : settings.DriverDownloadBaseUrl;
            return settings;
        }

        private sealed class Settings
        {
            public string? ApiBaseUrl { get; set; }
            public string? DriverDownloadBaseUrl { get; set; }
        }
    }
}
