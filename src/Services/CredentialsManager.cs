/*
 * Keeps one email and password pair in a file beside the application, encrypted with DPAPI for the
 * current Windows user plus a fixed entropy value. Save, load and clear all use that one file, and
 * only the same user account can decrypt it.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace SYDATRA.Services
{
    public class CredentialsManager
    {
        // Generic filename in the app base dir
        private static readonly string CRED_FILE = Path.Combine(AppContext.BaseDirectory, "encrypted.dat");
        /// <summary>
        /// Protect and Unprotect must get the same bytes here, or loading throws and returns the
        /// empty pair.
        /// </summary>
        private static readonly byte[] ENTROPY = Encoding.UTF8.GetBytes("OJP_SECURE_KEY");

        public void SaveCredentials(string email, string password)
        {
            try
            {
                string data = $"{email}|{password}";
                byte[] encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(data),
                    ENTROPY,
                    DataProtectionScope.CurrentUser
                );
                // Any exception from encrypting or writing is caught, so the method returns
                // normally either way.
                File.WriteAllBytes(CRED_FILE, encrypted);
            }
            catch (Exception)
            {
            }
        }

        public (string Email, string Password) LoadCredentials()
        {
            try
            {
                if (!File.Exists(CRED_FILE)) return (null, null);

                byte[] decrypted = ProtectedData.Unprotect(
                    File.ReadAllBytes(CRED_FILE),
                    ENTROPY,
                    DataProtectionScope.CurrentUser
                );

                string[] parts = Encoding.UTF8.GetString(decrypted).Split(new[] { '|' }, 2);
                if (parts.Length == 2)
                {
                    return (parts[0], parts[1]);
                }
            }
            catch (Exception)
            {
            }

            // A missing file, a decrypt failure or text with no '|' all end here as (null, null).
            return (null, null);
        }

        public void ClearCredentials()
        {
            if (File.Exists(CRED_FILE))
            {
                File.Delete(CRED_FILE);
            }
        }
    }
}
