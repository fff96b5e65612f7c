using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// The server's notices; each answer is saved on disk, so the last notices can be shown when
    /// the server does not answer.
    /// </summary>
    public class NoticeService : INoticeService
    {
        private readonly HttpClient _httpClient;
        private readonly string _cachePath;

        public NoticeService(HttpClient httpClient, string cachePath)
        {
            _httpClient = httpClient;
            _cachePath = cachePath;
        }

        /// <summary>
        /// The server's notices; when it does not answer, the saved ones with allowFallback, else
        /// none.
        /// </summary>
        public async Task<NoticeContainer> LoadNoticeContainerAsync(bool allowFallback = true)
        {
            var container = await FetchAsync();
            if (container != null)
            {
                return container;
            }

            if (allowFallback && File.Exists(_cachePath))
            {
                var saved = JsonSerializer.Deserialize<NoticeContainer>(await File.ReadAllTextAsync(_cachePath)) ?? new NoticeContainer();
                saved.IsFromCache = true;
                return saved;
            }

            return new NoticeContainer();
        }

        public async Task RefreshNoticeFromWebAsync()
        {
            await FetchAsync();
        }

        private async Task<NoticeContainer?> FetchAsync()
        {
            try
            {
                var container = await _httpClient.GetFromJsonAsync<NoticeContainer>("api/v2/Notice");
                if (container != null)
                {
                    await AtomicUtf8FileWriter.WriteAndVerifyAsync(_cachePath, JsonSerializer.Serialize(container));
                }

                return container;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
            {
                return null;
            }
        }
    }
}
