/*
 * Derives a stable identifier for this Windows machine by hashing a fixed prefix plus the registry
 * machine GUID with SHA-256. When the GUID can't be read it hashes the computer name instead. The
 * same machine gives the same 64-character uppercase hex string on every call.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace VeltaNex.Licensing
{
    internal static class DeviceIdentity
    {
        public static string GetDeviceId()
        {
            string guid = ReadMachineGuid();
            // Because of the fixed prefix, the result differs from a plain SHA-256 of the GUID.
            string seed = "teltaVik VPN Helper|device-v1|" + guid;
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(seed));
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    // "X2" writes each of the 32 hash bytes as two uppercase hex digits, giving 64
                    // characters.
                    builder.Append(value.ToString("X2"));
                }

                return builder.ToString();
            }
        }

        private static string ReadMachineGuid()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // A missing key, a blank value or any exception falls through to the machine
                    // name, so registry problems never make GetDeviceId throw.
                    string value = key == null ? null : key.GetValue("MachineGuid") as string;
                    if (!String.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }
            catch
            {
            }

            return Environment.MachineName ?? "unknown-machine";
        }
    }
}
