/*
 * Stores the authenticator's Base32 secret in a DPAPI-encrypted file for the current Windows user.
 * CanReadSecret goes further than HasSecret by actually decrypting and turning any failure into
 * false. This lets callers tell a usable secret from a stale or foreign file. Saving trims the
 * secret first, and reading returns the decrypted text as stored. Delete failures are rewrapped in
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using VeltaNex.Core;

namespace VeltaNex.Security
{
    internal static class TotpSecretStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("teltaVik VPN Helper|TOTP|v1");

        public static bool HasSecret()
        {
            return File.Exists(AppPaths.TotpSecretFile);
        }

        /// <summary>
        /// Returns false when the file is missing, can't be decrypted, or decrypts to blank text.
        /// It never throws.
        /// </summary>
        public static bool CanReadSecret()
        {
            if (!HasSecret())
            {
                return false;
            }

            try
            {
                // Only whether the secret is present matters here; the decrypted value is
                // discarded at once.
                return !String.IsNullOrWhiteSpace(ReadSecret());
            }
            catch
            {
                return false;
            }
        }

        public static void SaveSecret(string base32Secret)
        {
            if (String.IsNullOrWhiteSpace(base32Secret))
            {
                throw new ArgumentException("Authenticator secret cannot be empty.", "base32Secret");
            }

            AppPaths.EnsureCreated();
            // Because of this trim, ReadSecret returns the secret without surrounding whitespace.
            byte[] plain = Encoding.UTF8.GetBytes(base32Secret.Trim());
            byte[] protectedBytes = null;

            try
            {
                protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(AppPaths.TotpSecretFile, protectedBytes);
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

        public static string ReadSecret()
        {
            if (!HasSecret())
            {
                throw new InvalidOperationException("No saved authenticator secret was found.");
            }

            byte[] protectedBytes = File.ReadAllBytes(AppPaths.TotpSecretFile);
            byte[] plain = null;

            try
            {
                // Needs the same entropy that SaveSecret used.
                plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (CryptographicException ex)
            {
                throw new InvalidOperationException("The saved authenticator secret cannot be decrypted by this Windows user. Open Settings and import the QR code again.", ex);
            }
            finally
            {
                Array.Clear(protectedBytes, 0, protectedBytes.Length);
                if (plain != null)
                {
                    Array.Clear(plain, 0, plain.Length);
                }
            }
        }

        /// <summary>
        /// A missing file is fine. Errors such as access denied are rewrapped with a message for
        /// the user, keeping the original as the inner exception.
        /// </summary>
        public static void DeleteSecret()
        {
            try
            {
                if (File.Exists(AppPaths.TotpSecretFile))
                {
                    File.Delete(AppPaths.TotpSecretFile);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("The saved authenticator configuration could not be removed.", ex);
            }
        }
    }
}
