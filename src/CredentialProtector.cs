using System;
using System.Security.Cryptography;
using System.Text;

namespace WelleVik
{
    // Protegge le password salvate nella configurazione (DPAPI, utente corrente), come testo Base64.
    internal static class CredentialProtector
    {
        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return string.Empty;
            try
            {
                return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string Unprotect(string protectedText)
        {
            if (string.IsNullOrEmpty(protectedText)) return string.Empty;
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
