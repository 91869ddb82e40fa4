/*
 * Keeps the license token in a DPAPI-encrypted file tied to the current Windows user. It supports
 * save, read, an existence check and delete. It follows the same protect, write and zero pattern
 * as the PIN store but uses its own entropy, so a PIN file can't be unprotected as a token or the
 * reverse. Reading throws InvalidOperationException both when the file is absent and when it can't
 * be decrypted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using VeltaNex.Core;

namespace VeltaNex.Security
{
    internal static class LicenseTokenStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("teltaVik VPN Helper|LICENSE|v1");

        public static bool HasToken()
        {
            return File.Exists(AppPaths.LicenseTokenFile);
        }

        /// <summary>
        /// Overwrites any existing token file. The token is not trimmed.
        /// </summary>
        public static void SaveToken(string token)
        {
            if (String.IsNullOrWhiteSpace(token))
            {
                throw new ArgumentException("License token cannot be empty.", "token");
            }

            AppPaths.EnsureCreated();
            byte[] plain = Encoding.UTF8.GetBytes(token);
            byte[] protectedBytes = null;

            try
            {
                protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(AppPaths.LicenseTokenFile, protectedBytes);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                if (protectedBytes != null)
                {
                    Array.Clear(protectedBytes, 0, protectedBytes.Length);
                }
            }
        }

        public static string ReadToken()
        {
            if (!HasToken())
            {
                throw new InvalidOperationException("No saved license was found.");
            }

            byte[] protectedBytes = File.ReadAllBytes(AppPaths.LicenseTokenFile);
            byte[] plain = null;

            try
            {
                // Needs the same entropy that SaveToken used.
                plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (CryptographicException ex)
            {
                throw new InvalidOperationException("The saved license cannot be decrypted by this Windows user.", ex);
            }
            finally
            {
                // Runs in finally so that neither encrypted nor plain bytes stay in memory after a
                // return or a failure. The returned string itself cannot be cleared.
                Array.Clear(protectedBytes, 0, protectedBytes.Length);
                if (plain != null)
                {
                    Array.Clear(plain, 0, plain.Length);
                }
            }
        }

        /// <summary>
        /// A missing file does nothing. IO errors from Delete reach the caller unchanged.
        /// </summary>
        public static void DeleteToken()
        {
            if (File.Exists(AppPaths.LicenseTokenFile))
            {
                File.Delete(AppPaths.LicenseTokenFile);
            }
        }
    }
}
