using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using SYDATRA.Models;

namespace SYDATRA.Services
{
    /// <summary>
    /// Sends failed installs to the server's error reports, so the catalog team sees the models
    /// and steps that fail.
    /// </summary>
    public class ErrorReportService
    {
        private readonly HttpClient _httpClient;

        public ErrorReportService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Best effort: false when the server did not take the reports.
        /// </summary>
        public async Task<bool> SendInstallErrorsAsync(IReadOnlyCollection<InstallErrorReportInfo> reports)
        {
            try
            {
                using var response = await _httpClient.PostAsJsonAsync("api/v2/ErrorReport/install", reports);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return false;
            }
        }
    }
}
