/*
 * Saves a login response with a fallback email and timeout, or clears it.
 */
namespace SYDATRA.Services
{
    public interface IAuthenticationSessionStore
    {
        void Save(LoginResponse response, string fallbackEmail, int timeoutSeconds);
        void Clear();
    }
}
