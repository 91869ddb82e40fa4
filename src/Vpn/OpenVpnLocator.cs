/*
 * Finds an OpenVPN executable and reads its version banner. Find takes the caller's path first and
 * otherwise checks the standard install folder under each Program Files root. GetVersion runs the
 * chosen file with --version and returns the first line it prints. Both return null rather than
 * throw when nothing usable is found.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace VeltaNex.Vpn
{
    internal static class OpenVpnLocator
    {
        /// <summary>
        /// The hint when it exists, else openvpn.exe in OpenVPN Community's normal install folder,
        /// else null.
        /// </summary>
        public static string Find(string hint)
        {
            if (!String.IsNullOrWhiteSpace(hint) && File.Exists(hint))
            {
                return hint;
            }

            // Roots are tried in this order and the first existing file wins. ProgramW6432 gives
            // the 64-bit folder even in a 32-bit process. An unset or blank variable is skipped.
            foreach (string variable in new[] { "ProgramFiles", "ProgramW6432", "ProgramFiles(x86)" })
            {
                string root = Environment.GetEnvironmentVariable(variable);
                if (String.IsNullOrWhiteSpace(root))
                {
                    continue;
                }

                string candidate = Path.Combine(root, "OpenVPN", "bin", "openvpn.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// The first line "openvpn --version" prints, or null when the file is missing or does not run.
        /// </summary>
        public static string GetVersion(string exePath)
        {
            if (String.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                return null;
            }

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(exePath, "--version")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(startInfo))
                {
                    string firstLine = process.StandardOutput.ReadLine();
                    // Draining the rest of the output keeps the child from blocking on a full pipe
                    // before the five-second wait. Any failure to start or read falls into the
                    // catch and yields null.
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit(5000);
                    return String.IsNullOrWhiteSpace(firstLine) ? null : firstLine.Trim();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
