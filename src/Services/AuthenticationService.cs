using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace SYDATRA.Services
{
    /// <summary>
    /// Logs in to the server and keeps the session (token, user, expiry) that the other server
    /// calls send; a remembered login is kept through CredentialsManager.
    /// </summary>
    public class AuthenticationService : IAuthenticationSessionStore
    {
        private readonly HttpClient _httpClient;
        private readonly CredentialsManager _credentialsManager;
        private LoginResponse? _session;
        private DateTime _sessionExpiresAtUtc;

        public AuthenticationService(HttpClient httpClient, CredentialsManager credentialsManager)
        {
            _httpClient = httpClient;
            _credentialsManager = credentialsManager;
        }

        public bool IsLoggedIn => _session?.Token != null && DateTime.UtcNow < _sessionExpiresAtUtc;

        public string LoggedUserName => IsLoggedIn ? _session!.UserName ?? _session.Email ?? string.Empty : string.Empty;

        public string LoggedUserId => IsLoggedIn ? _session!.UserId ?? string.Empty : string.Empty;

        /// <summary>
        /// A refused login or an unreachable server gives Success false with the message to show;
        /// remember keeps the login for the next start, otherwise a kept one is cleared.
        /// </summary>
        public async Task<LoginResponse> LoginAsync(string userId, string password, bool remember)
        {
            LoginResponse? response;
            try
            {
                using var answer = await _httpClient.PostAsJsonAsync("api/v2/Auth/login", new { userId, password });
                response = await answer.Content.ReadFromJsonAsync<LoginResponse>();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
            {
                return new LoginResponse { Message = $"서버에 연결할 수 없습니다: {ex.Message}" };
            }

            if (response == null || !response.Success || string.IsNullOrEmpty(response.Token))
            {
                return new LoginResponse { Message = response?.Message ?? "로그인에 실패했습니다." };
            }

            Save(response, userId, response.SessionTimeoutSeconds);
            if (remember)
            {
                _credentialsManager.SaveCredentials(userId, password);
            }
            else
            {
                _credentialsManager.ClearCredentials();
            }

            return response;
        }

        /// <summary>
        /// Logs in with the remembered login, if there is one.
        /// </summary>
        public async Task<bool> TryLoginWithSavedCredentialsAsync()
        {
            var (userId, password) = _credentialsManager.LoadCredentials();
            return userId != null && (await LoginAsync(userId, password, remember: true)).Success;
        }

        public void Save(LoginResponse response, string fallbackEmail, int timeoutSeconds)
        {
            response.Email ??= fallbackEmail;
            _session = response;
            _sessionExpiresAtUtc = DateTime.UtcNow.AddSeconds(timeoutSeconds > 0 ? timeoutSeconds : 3600);
        }

        public void Clear()
        {
            _session = null;
        }

        /// <summary>
        /// A request to the server carrying the session token.
        /// </summary>
        public HttpRequestMessage CreateRequest(HttpMethod method, string path)
        {
            var request = new HttpRequestMessage(method, path);
            if (IsLoggedIn)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session!.Token);
            }

            return request;
        }
    }
}
