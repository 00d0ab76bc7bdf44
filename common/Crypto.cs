/*
 * Encrypts and decrypts strings with Windows DPAPI for the current user, converting via UTF-8
 * bytes and Base64 text; null or empty input gives an empty string both ways, so an empty stored
 * value round-trips as empty.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace APEWordAddInCommon
{
    public static class Crypto
    {
        public static string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        public static string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
        }
    }
}
