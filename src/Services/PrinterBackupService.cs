using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using SYDATRA.Models;

namespace SYDATRA.Services
{
    /// <summary>
    /// The server's sites, departments and printer backups, as the logged-in user; this PC is
    /// named by its device id and PC name.
    /// </summary>
    public class PrinterBackupService
    {
        private readonly HttpClient _httpClient;
        private readonly AuthenticationService _authService;

        public PrinterBackupService(HttpClient httpClient, AuthenticationService authService, string deviceId, string pcName)
        {
            _httpClient = httpClient;
            _authService = authService;
            DeviceId = deviceId;
            PcName = pcName;
        }

        public string DeviceId { get; }
        public string PcName { get; }

        /// <summary>Empty when not logged in or the server did not answer.</summary>
        public async Task<List<SiteItem>> GetSitesAsync() => await GetAsync<List<SiteItem>>("api/v2/Backup/sites") ?? new List<SiteItem>();

        public async Task<List<DepartmentItem>> GetDepartmentsAsync(int siteId) =>
            await GetAsync<List<DepartmentItem>>($"api/v2/Backup/sites/{siteId}/departments") ?? new List<DepartmentItem>();

        /// <summary>This PC's latest backup; null when the server holds none.</summary>
        public Task<PrinterBackupResponse?> GetBackupForCurrentDeviceAsync() =>
            GetAsync<PrinterBackupResponse>($"api/v2/Backup/device/{Uri.EscapeDataString(DeviceId)}");

        /// <summary>The latest backup of a PC name, in the site and department when given.</summary>
        public Task<PrinterBackupResponse?> FindBackupAsync(string pcName, int? siteId, int? departmentId) =>
            GetAsync<PrinterBackupResponse>($"api/v2/Backup/search?pcName={Uri.EscapeDataString(pcName)}&siteId={siteId}&departmentId={departmentId}");

        /// <summary>The backup as the server stored it (with its id and time); null when refused.</summary>
        public async Task<PrinterBackupResponse?> SaveBackupAsync(PrinterBackupResponse backup)
        {
            try
            {
                using var request = _authService.CreateRequest(HttpMethod.Post, "api/v2/Backup");
                request.Content = JsonContent.Create(backup);
                using var response = await _httpClient.SendAsync(request);
                return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<PrinterBackupResponse>() : null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                return null;
            }
        }

        private async Task<T?> GetAsync<T>(string path) where T : class
        {
            try
            {
                using var request = _authService.CreateRequest(HttpMethod.Get, path);
                using var response = await _httpClient.SendAsync(request);
                return response.StatusCode == HttpStatusCode.OK ? await response.Content.ReadFromJsonAsync<T>() : null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                return null;
            }
        }
    }
}
