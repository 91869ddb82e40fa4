/*
 * Turns the Start-with-Windows option on and off by writing or deleting one value under the
 * current user's Run key. It reads the option back by checking that this value is present and
 * non-blank.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VeltaNex.Core
{
    /// <summary>
    /// The Start-with-Windows entry under HKCU's Run key.
    /// </summary>
    internal static class StartupManager
    {
        /// <summary>
        /// Program starts hidden in the tray when it finds this argument.
        /// </summary>
        public const string StartupArgument = "--startup";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "teltaVik VPN Helper";

        public static bool IsEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // OpenSubKey returns null when the key is missing. A value stored with a
                // non-string type also counts as disabled.
                return key != null && !String.IsNullOrWhiteSpace(key.GetValue(ValueName) as string);
            }
        }

        public static void SetEnabled(bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (enabled)
                {
                    // Quotes the path so a path with spaces stays one argument, then appends
                    // StartupArgument so Program starts in the tray.
                    key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\" " + StartupArgument);
                }
                else
                {
                    // false means a missing value is not an error, so disabling twice is harmless.
                    key.DeleteValue(ValueName, false);
                }
            }
        }
    }
}
