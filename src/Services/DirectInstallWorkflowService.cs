/*
 * Calls the server's direct-install endpoints to list domains, list a domain's prefixes, and
 * create an install URL from selected printers. All three go through SendAsync, which builds an
 * authenticated request, sends it on the shared HttpClient and deserializes the JSON body into the
 * response type. Each caller passes a factory that turns an error code and message into that same
 * response type, so failures come back as values instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using AlroDor.Core.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    public class DirectInstallWorkflowService : IDirectInstallWorkflowService
    {
        private readonly HttpClient _httpClient;
        private readonly AuthenticationService _authService;

        public DirectInstallWorkflowService(HttpClient httpClient, AuthenticationService authService)
        {
            _httpClient = httpClient;
            _authService = authService;
        }

        public Task<DirectInstallDomainsResponse> GetDomainsAsync() =>
            SendAsync<DirectInstallDomainsResponse>(HttpMethod.Get, "api/v2/DirectInstall/domains", null, (code, message) => new() { ErrorCode = code, Message = message });

        public Task<DirectInstallResponse> GetPrefixesAsync(int domainId) =>
            SendAsync<DirectInstallResponse>(HttpMethod.Get, $"api/v2/DirectInstall/domains/{domainId}/prefixes", null, (code, message) => new() { ErrorCode = code, Message = message });

        /// <summary>
        /// The printers' configs go to the server, which numbers a queue name per printer with the
        /// prefix (none for the no-prefix option).
        /// </summary>
        public Task<DirectInstallCreateResponse> CreateInstallUrlAsync(
            IEnumerable<PrinterInfo> printers,
            DirectInstallDomainResponse domain,
            DirectInstallPrefixResponse prefix)
        {
            // Printers are converted with the same ToConfig mapping the export workflow uses; the
            // no-prefix option sends prefixId as JSON null.
            var body = new
            {
                domainId = domain.DomainId,
                prefixId = prefix.IsNoPrefixOption ? (int?)null : prefix.EffectivePrefixId,
                printers = printers.Select(ExportConfigWorkflowService.ToConfig).ToList()
            };
            return SendAsync<DirectInstallCreateResponse>(HttpMethod.Post, "api/v2/DirectInstall/urls", body, (code, message) => new() { ErrorCode = code, Message = message });
        }

        /// <summary>
        /// The answer's body, error bodies included (they carry ErrorCode and Message); an
        /// unreachable server or an unreadable answer becomes an error response.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, Func<string, string, T> error) where T : class
        {
            try
            {
                // The auth service builds the request, so SendAsync never sets headers itself.
                using var request = _authService.CreateRequest(method, path);
                if (body != null)
                {
                    request.Content = JsonContent.Create(body);
                }

                using var response = await _httpClient.SendAsync(request);
                // The body is read whatever the status code; a JSON null body gives EmptyResponse.
                return await response.Content.ReadFromJsonAsync<T>() ?? error("EmptyResponse", "서버 응답이 비어 있습니다.");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
            {
                // Covers connection failures, the client timeout, a body that is not valid JSON
                // (an empty error body included) and a non-JSON content type; any other exception
                // propagates.
                return error("NetworkError", $"서버에 연결할 수 없습니다: {ex.Message}");
            }
        }
    }
}
