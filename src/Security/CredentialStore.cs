/*
 * Saves a PIN to a file encrypted with Windows DPAPI under the current user's scope and reads it
 * back. Protect and Unprotect must use the same entropy bytes, so changing them makes every saved
 * PIN unreadable. The plain and encrypted byte buffers are zeroed when each call ends, whether it
 * succeeds or throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using VeltaNex.Core;

namespace VeltaNex.Security
{
    internal static class CredentialStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("teltaVik VPN Helper|PIN|v1");

        /// <summary>
        /// This only checks that the file exists. A file written by another Windows user still
        /// returns true and fails later in ReadPin.
        /// </summary>
        public static bool HasPin()
        {
            return File.Exists(AppPaths.PinFile);
        }

        public static void SavePin(string pin)
        {
            // The PIN is stored exactly as given, without trimming.
            if (String.IsNullOrWhiteSpace(pin))
            {
                throw new ArgumentException("PIN cannot be empty.", "pin");
            }

            AppPaths.EnsureCreated();
            byte[] plain = Encoding.UTF8.GetBytes(pin);
            byte[] protectedBytes = null;

            try
            {
                // CurrentUser scope ties the file to this Windows account.
                protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(AppPaths.PinFile, protectedBytes);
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

        public static string ReadPin()
        {
            if (!HasPin())
            {
                throw new InvalidOperationException("No saved PIN was found.");
            }

            byte[] protectedBytes = File.ReadAllBytes(AppPaths.PinFile);
            byte[] plain = null;

            try
            {
                plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (CryptographicException ex)
            {
                // A decryption failure, such as a file from another account or a damaged file,
                // becomes an InvalidOperationException that tells the user to save the PIN again.
                throw new InvalidOperationException("The saved PIN cannot be decrypted by this Windows user. Open Settings and save the PIN again.", ex);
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
    }
}
