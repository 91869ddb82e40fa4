/*
 * Starts OpenVPN for the configured profile with a temporary credentials file and derives the
 * tunnel state from the lines it prints. ConnectAsync launches the process and a background
 * reader. Stdout lines from that reader and stderr lines from the process's own event both go
 * through OnOutput, and OnExited runs once the reader sees the output end. State and the
 * current-process reference are guarded by _sync. Callbacks for a process that is no longer
 * current are ignored, so a deliberate stop through DisconnectAsync or Dispose is not reported as
 * an error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using VeltaNex.Core;
using VeltaNex.Security;

namespace VeltaNex.Vpn
{
    /// <summary>
    /// Runs OpenVPN Community on the configured profile and follows its output to know the state
    /// of the tunnel. The tray and the dashboard poll State.
    /// </summary>
    internal sealed class OpenVpnManager : IDisposable
    {
        private readonly object _sync = new object();
        private AppConfig _config;
        /// <summary>
        /// The running OpenVPN process, or null when idle. It is cleared before a deliberate stop
        /// so that process's late output and exit are ignored.
        /// </summary>
        private Process _process;
        private Task _reader;
        /// <summary>
        /// The first error-looking line since the last start or restart. It becomes LastError if
        /// the process exits on its own.
        /// </summary>
        private string _firstErrorLine;
        private VpnState _state = VpnState.Disconnected;

        public OpenVpnManager(AppConfig config)
        {
            _config = config;
        }

        public VpnState State
        {
            get { lock (_sync) { return _state; } }
        }

        public string LastError { get; private set; }

        /// <summary>
        /// Holds the username and, as password, the PIN followed by the 2FA code while OpenVPN
        /// connects.
        /// </summary>
        private static string AuthFile
        {
            get { return Path.Combine(AppPaths.DataDirectory, "auth.txt"); }
        }

        public void UpdateConfig(AppConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Returns an already completed task once OpenVPN has started, and the outcome appears
        /// later through State and LastError. A missing executable or profile, or a failed start,
        /// throws synchronously instead of faulting the task.
        /// </summary>
        public Task ConnectAsync(string twoFactorCode)
        {
            AppConfig config = _config;
            if (String.IsNullOrWhiteSpace(config.OpenVpnExePath) || !File.Exists(config.OpenVpnExePath))
            {
                throw new InvalidOperationException("OpenVPN was not found at \"" + config.OpenVpnExePath + "\". Open Settings and select openvpn.exe.");
            }

            if (String.IsNullOrWhiteSpace(config.ProfilePath) || !File.Exists(config.ProfilePath))
            {
                throw new InvalidOperationException("The VPN profile was not found at \"" + config.ProfilePath + "\". Open Settings and import the .ovpn profile again.");
            }

            string pin = CredentialStore.ReadPin();
            AppPaths.EnsureCreated();
            // Writes two lines, username then password, where the password is the PIN with the
            // code appended: PIN 1234 and code 567890 give 1234567890.
            File.WriteAllText(AuthFile, config.Username + "\n" + pin + twoFactorCode + "\n");
            pin = null;

            // The paths are quoted so folders with spaces work. --suppress-timestamps keeps each
            // printed line starting with OpenVPN's own text, which the "Cannot" prefix check in
            // OnOutput relies on.
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo(config.OpenVpnExePath,
                    "--config \"" + config.ProfilePath + "\" --auth-user-pass \"" + AuthFile + "\" --suppress-timestamps")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(config.ProfilePath)
                }
            };
            // Subscribed before Start so no stderr line is missed; stderr lines get the same
            // parsing as stdout.
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) OnOutput(process, e.Data); };
            // The process is made current before Start so lines that arrive as soon as it runs
            // pass the current-process check in OnOutput.
            lock (_sync)
            {
                LastError = null;
                _firstErrorLine = null;
                _process = process;
                SetState(VpnState.Connecting);
            }

            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                lock (_sync)
                {
                    _process = null;
                    LastError = "OpenVPN could not be started: " + ex.Message;
                    SetState(VpnState.Error);
                }
                process.Dispose();
                throw new InvalidOperationException(LastError, ex);
            }

            process.BeginErrorReadLine();
            lock (_sync)
            {
                // Reads OpenVPN's output line by line off the UI thread until it ends; only this
                // task waits for the process.
                _reader = Task.Run(() =>
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        OnOutput(process, line);
                    }
                    // Waiting after the output ends lets OnExited read a valid ExitCode.
                    process.WaitForExit();
                    OnExited(process);
                });
            }
            return Task.CompletedTask;
        }

        public async Task DisconnectAsync()
        {
            Process process;
            Task reader;
            lock (_sync)
            {
                process = _process;
                reader = _reader;
                if (process == null)
                {
                    return;
                }
                _process = null;
                SetState(VpnState.Disconnecting);
            }

            // Killing the process and waiting for the reader happen off the caller's thread.
            // Disconnected is set only after the reader has finished.
            await Task.Run(() => Stop(process, reader)).ConfigureAwait(false);
            lock (_sync)
            {
                SetState(VpnState.Disconnected);
            }
        }

        public void Dispose()
        {
            Process process;
            Task reader;
            lock (_sync)
            {
                process = _process;
                reader = _reader;
                _process = null;
            }

            if (process != null)
            {
                Stop(process, reader);
            }
            // The credentials file is removed even when no process was running.
            DeleteAuthFile();
        }

        private void OnOutput(Process process, string line)
        {
            lock (_sync)
            {
                if (process != _process)
                {
                    return;
                }

                // The branches are tested in this order, so a line matches at most one. After
                // AUTH_FAILED, restart messages no longer switch the state to Reconnecting and the
                // refusal message stays.
                if (line.Contains("Initialization Sequence Completed"))
                {
                    SetState(VpnState.Connected);
                }
                else if (line.Contains("AUTH_FAILED"))
                {
                    LastError = "The VPN server refused the username, PIN or 2FA code.";
                    SetState(VpnState.AuthenticationFailed);
                }
                else if (_state != VpnState.AuthenticationFailed && (line.Contains("SIGUSR1") || line.Contains("Restart pause")))
                {
                    // A restart begins a new attempt, so its first error line is recorded afresh.
                    _firstErrorLine = null;
                    SetState(VpnState.Reconnecting);
                }
                else if (_firstErrorLine == null && (line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("fatal", StringComparison.OrdinalIgnoreCase) >= 0 || line.StartsWith("Cannot")))
                {
                    // The first error line since OpenVPN (re)started names the cause; later ones only
                    // say that it exits.
                    _firstErrorLine = line.Trim();
                }
            }
        }

        private void OnExited(Process process)
        {
            lock (_sync)
            {
                if (process != _process)
                {
                    return;
                }

                _process = null;
                // An authentication refusal keeps its own state and message. Any other exit
                // becomes Error; for example, exit code 1 with no recorded error line gives
                // "OpenVPN stopped unexpectedly (exit code 1)."
                if (_state != VpnState.AuthenticationFailed)
                {
                    LastError = _firstErrorLine ?? "OpenVPN stopped unexpectedly (exit code " + process.ExitCode + ").";
                    SetState(VpnState.Error);
                }
                DeleteAuthFile();
            }
            // Disposed outside the lock, and only here for a process that was still current.
            process.Dispose();
        }

        /// <summary>
        /// Called under the lock. The credentials file is removed as soon as the state leaves
        /// Connecting.
        /// </summary>
        private void SetState(VpnState state)
        {
            _state = state;
            if (state != VpnState.Connecting)
            {
                DeleteAuthFile();
            }
        }

        /// <summary>
        /// Ends OpenVPN and waits until its reader has seen it exit.
        /// </summary>
        private static void Stop(Process process, Task reader)
        {
            try
            {
                // Kill can throw InvalidOperationException if the process exits between the check
                // and the call, and that is ignored. The wait on the reader ensures its output
                // loop has ended before Stop returns.
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
            reader.Wait();
        }

        private static void DeleteAuthFile()
        {
            try
            {
                // I/O failures are swallowed so that cleanup never interrupts a state change.
                if (File.Exists(AuthFile))
                {
                    File.Delete(AuthFile);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
