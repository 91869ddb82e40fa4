/*
 * Main dashboard window of a VPN helper that shows the connection state, the current authenticator
 * code, the profile and OpenVPN version, and the license status. It holds no VPN state of its own:
 * the owner passes in delegates that read the state and config and that start connect, disconnect,
 * settings and the PSM window, and the form only calls them. A half-second UI timer re-reads state
 * and config and repaints, while the profile, version and license labels refresh only on explicit
 * notifications. Closing or minimizing by the user hides the window to the tray, and only
 * CloseForExit lets it really close.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using VeltaNex.Core;
using VeltaNex.Licensing;
using VeltaNex.Security;
using VeltaNex.TwoFactor;
using VeltaNex.Vpn;

namespace VeltaNex.Forms
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Callbacks supplied by the owner; every read of VPN state or config goes through these,
        /// so the form always shows whatever the owner currently holds.
        /// </summary>
        private readonly Func<VpnState> _getState;
        private readonly Func<AppConfig> _getConfig;
        private readonly Func<Task> _connectAsync;
        private readonly Func<Task> _disconnectAsync;
        private readonly Action _openSettings;
        private readonly Action _openPsm;

        private readonly PictureBox _statusDot;
        private readonly Label _statusText;
        private readonly Label _statusDetail;
        private readonly Label _licenseBadge;
        private readonly Label _twoFactorMode;
        private readonly Label _totpCode;
        private readonly Panel _totpTrack;
        private readonly Panel _totpFill;
        private readonly Button _copyCode;
        private readonly Label _copyFeedback;
        private readonly Label _profileValue;
        private readonly Label _openVpnValue;
        private readonly Button _primaryButton;
        private readonly Button _psmButton;
        private readonly Button _settingsButton;
        private readonly Timer _timer;

        /// <summary>
        /// The three status-dot bitmaps are created once and swapped into _statusDot by state; the
        /// form owns them and frees them in Dispose.
        /// </summary>
        private readonly Bitmap _dotConnected = Branding.CreateStatusDot(UiTheme.Success);
        private readonly Bitmap _dotConnecting = Branding.CreateStatusDot(UiTheme.Warning);
        private readonly Bitmap _dotDisconnected = Branding.CreateStatusDot(UiTheme.Danger);

        /// <summary>
        /// Set only by CloseForExit; while false, a user close is turned into hide-to-tray.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// True while a connect or disconnect started from the primary button is being awaited;
        /// blocks a second click and keeps the button disabled.
        /// </summary>
        private bool _actionRunning;
        /// <summary>
        /// OpenVPN path whose version is currently shown; the version is looked up again only when
        /// the configured path differs from this, ignoring case.
        /// </summary>
        private string? _lastOpenVpnPath;

        public MainForm(Func<VpnState> getState, Func<AppConfig> getConfig, Func<Task> connectAsync,
            Func<Task> disconnectAsync, Action openSettings, Action openPsm)
        {
            _getState = getState;
            _getConfig = getConfig;
            _connectAsync = connectAsync;
            _disconnectAsync = disconnectAsync;
            _openSettings = openSettings;
            _openPsm = openPsm;

            Text = "teltaVik VPN Helper";
            ClientSize = new Size(610, 615);
            StartPosition = FormStartPosition.CenterScreen;
            // A fixed border and no maximize box keep the window at the size the absolute pixel
            // layout below is built for.
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            UiTheme.ApplyForm(this);

            var logo = new PictureBox { Location = new Point(30, 25), Size = new Size(58, 58), SizeMode = PictureBoxSizeMode.Zoom, Image = Branding.LoadLogo() };
            Controls.Add(logo);

            var title = UiTheme.CreateLabel("teltaVik VPN Helper");
            title.Font = new Font("Segoe UI", 21F, FontStyle.Bold);
            title.Location = new Point(105, 27);
            Controls.Add(title);

            var subtitle = UiTheme.CreateLabel("VPN connection dashboard", UiTheme.Muted);
            subtitle.Font = new Font("Segoe UI", 10F);
            subtitle.Location = new Point(108, 65);
            Controls.Add(subtitle);

            _licenseBadge = UiTheme.CreateLabel("Licensed", UiTheme.Success);
            _licenseBadge.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
            _licenseBadge.Location = new Point(477, 42);
            _licenseBadge.AutoSize = false;
            _licenseBadge.Size = new Size(100, 22);
            _licenseBadge.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(_licenseBadge);

            var connectionCard = UiTheme.CreateCard();
            connectionCard.Location = new Point(30, 108);
            connectionCard.Size = new Size(550, 125);
            Controls.Add(connectionCard);
            var connectionLabel = UiTheme.CreateSectionLabel("Connection");
            connectionLabel.Location = new Point(18, 15);
            connectionCard.Controls.Add(connectionLabel);

            _statusDot = new PictureBox
            {
                Location = new Point(17, 48),
                Size = new Size(16, 16),
                SizeMode = PictureBoxSizeMode.CenterImage,
                Image = _dotDisconnected
            };
            connectionCard.Controls.Add(_statusDot);

            _statusText = UiTheme.CreateLabel("Disconnected");
            _statusText.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            _statusText.Location = new Point(42, 42);
            connectionCard.Controls.Add(_statusText);

            _statusDetail = UiTheme.CreateLabel("Ready to connect", UiTheme.Muted);
            _statusDetail.Font = new Font("Segoe UI", 9.3F);
            _statusDetail.Location = new Point(43, 75);
            connectionCard.Controls.Add(_statusDetail);

            var authenticatorCard = UiTheme.CreateCard();
            authenticatorCard.Location = new Point(30, 248);
            authenticatorCard.Size = new Size(550, 155);
            Controls.Add(authenticatorCard);
            var authenticatorLabel = UiTheme.CreateSectionLabel("Authenticator");
            authenticatorLabel.Location = new Point(18, 15);
            authenticatorCard.Controls.Add(authenticatorLabel);

            _twoFactorMode = UiTheme.CreateLabel("Manual 2FA", UiTheme.Muted);
            _twoFactorMode.Location = new Point(18, 42);
            authenticatorCard.Controls.Add(_twoFactorMode);

            _totpCode = UiTheme.CreateLabel("--- ---");
            _totpCode.Font = new Font("Segoe UI", 23F, FontStyle.Bold);
            _totpCode.Location = new Point(18, 67);
            authenticatorCard.Controls.Add(_totpCode);

            // The countdown bar is a fill panel inside a 270-pixel track; UpdateAuthenticatorUi
            // sets the fill width in proportion to the seconds left in the code period.
            _totpTrack = new Panel { Location = new Point(20, 112), Size = new Size(270, 4), BackColor = UiTheme.Border };
            authenticatorCard.Controls.Add(_totpTrack);
            _totpFill = new Panel { Location = new Point(0, 0), Size = new Size(0, 4), BackColor = UiTheme.Primary };
            _totpTrack.Controls.Add(_totpFill);

            _copyCode = UiTheme.CreateButton("Copy Code");
            _copyCode.Location = new Point(395, 66);
            _copyCode.Size = new Size(120, 36);
            _copyCode.Click += (_, _) => CopyCurrentCode();
            authenticatorCard.Controls.Add(_copyCode);

            _copyFeedback = UiTheme.CreateLabel(string.Empty, UiTheme.Success);
            _copyFeedback.Font = new Font("Segoe UI Semibold", 8.7F, FontStyle.Bold);
            _copyFeedback.Location = new Point(422, 108);
            authenticatorCard.Controls.Add(_copyFeedback);

            var profileCard = UiTheme.CreateCard();
            profileCard.Location = new Point(30, 418);
            profileCard.Size = new Size(550, 98);
            Controls.Add(profileCard);
            var configLabel = UiTheme.CreateSectionLabel("Profile");
            configLabel.Location = new Point(18, 15);
            profileCard.Controls.Add(configLabel);
            _profileValue = UiTheme.CreateLabel("profile.ovpn");
            _profileValue.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            _profileValue.Location = new Point(18, 40);
            profileCard.Controls.Add(_profileValue);

            var runtimeLabel = UiTheme.CreateSectionLabel("OpenVPN");
            runtimeLabel.Location = new Point(292, 15);
            profileCard.Controls.Add(runtimeLabel);
            _openVpnValue = UiTheme.CreateLabel("OpenVPN");
            _openVpnValue.Font = new Font("Segoe UI", 9.3F);
            _openVpnValue.Location = new Point(292, 40);
            _openVpnValue.MaximumSize = new Size(235, 38);
            profileCard.Controls.Add(_openVpnValue);

            _primaryButton = UiTheme.CreateButton("Connect", primary: true);
            _primaryButton.Location = new Point(390, 535);
            _primaryButton.Size = new Size(190, 44);
            // The handler is async, so the UI stays responsive during connect or disconnect;
            // re-entry is stopped by _actionRunning inside PrimaryActionAsync.
            _primaryButton.Click += async (_, _) => await PrimaryActionAsync();
            Controls.Add(_primaryButton);

            _psmButton = UiTheme.CreateButton("Open teltaVik PSM");
            _psmButton.Location = new Point(30, 535);
            _psmButton.Size = new Size(160, 44);
            _psmButton.Click += (_, _) => _openPsm();
            Controls.Add(_psmButton);

            _settingsButton = UiTheme.CreateButton("Settings");
            _settingsButton.Location = new Point(200, 535);
            _settingsButton.Size = new Size(130, 44);
            _settingsButton.Click += (_, _) => _openSettings();
            Controls.Add(_settingsButton);

            // A Windows Forms timer ticks on the UI thread, so RefreshNow can set control
            // properties directly every 500 ms.
            _timer = new Timer { Interval = 500 };
            _timer.Tick += (_, _) => RefreshNow();
            _timer.Start();

            FormClosing += MainForm_FormClosing;
            Resize += MainForm_Resize;
            // Initial fill so the first paint shows real config, license and state instead of the
            // placeholder texts set above.
            RefreshConfigSummary();
            UpdateLicenseBadge();
            RefreshNow();
        }

        /// <summary>
        /// Brings the window back from the tray or a minimized state and refreshes everything,
        /// including the profile, version and license labels that the timer does not update.
        /// </summary>
        public void ShowDashboard()
        {
            if (IsDisposed)
            {
                return;
            }

            ShowInTaskbar = true;
            if (!Visible)
            {
                Show();
            }
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            BringToFront();
            Activate();
            RefreshConfigSummary();
            UpdateLicenseBadge();
            RefreshNow();
        }

        public void NotifyConfigChanged()
        {
            // Clearing the cached path makes RefreshConfigSummary read the OpenVPN version again
            // even if the path text is unchanged.
            _lastOpenVpnPath = null;
            RefreshConfigSummary();
            RefreshNow();
        }

        public void NotifyLicenseChanged() => UpdateLicenseBadge();

        /// <summary>
        /// Must be called for a real exit: it sets _allowClose before Close so MainForm_FormClosing
        /// lets the close through, and stops the refresh timer first.
        /// </summary>
        public void CloseForExit()
        {
            _allowClose = true;
            _timer.Stop();
            Close();
        }

        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Only a user-initiated close is intercepted; other close reasons, or any close after
            // CloseForExit, proceed normally.
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
            }
        }

        private void MainForm_Resize(object? sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                // BeginInvoke posts the hide to run after the current Resize handling completes,
                // instead of hiding the window in the middle of the minimize.
                BeginInvoke(new Action(HideToTray));
            }
        }

        private void HideToTray()
        {
            Hide();
            // Removing the taskbar button leaves the window reachable only through ShowDashboard.
            ShowInTaskbar = false;
        }

        /// <summary>
        /// Polled by the timer and called after actions; the config and state are read once per
        /// call and passed to each updater so all three see the same snapshot.
        /// </summary>
        public void RefreshNow()
        {
            if (IsDisposed)
            {
                return;
            }

            var config = _getConfig();
            var state = _getState();
            UpdateConnectionUi(state);
            UpdateAuthenticatorUi(config);
            UpdateActionUi(state);
        }

        /// <summary>
        /// Not called from the timer, so OpenVPN is not queried twice a second; the version is
        /// looked up only when the executable path changes.
        /// </summary>
        private void RefreshConfigSummary()
        {
            var config = _getConfig();
            if (config is null)
            {
                return;
            }
            // Only the file name is shown, so a long profile path fits the card.
            _profileValue.Text = string.IsNullOrWhiteSpace(config.ProfilePath)
                ? "Not configured"
                : Path.GetFileName(config.ProfilePath);

            if (!string.Equals(_lastOpenVpnPath, config.OpenVpnExePath, StringComparison.OrdinalIgnoreCase))
            {
                _lastOpenVpnPath = config.OpenVpnExePath;
                var version = OpenVpnLocator.GetVersion(config.OpenVpnExePath);
                _openVpnValue.Text = ShortenOpenVpnVersion(version);
            }
        }

        private void UpdateLicenseBadge()
        {
            var licenseStatus = LicenseManager.GetLocalStatus();
            // Both Valid and RefreshDue count as licensed; RefreshDue only changes the badge
            // colour to the warning colour. Every other state shows "License required" in red.
            if (licenseStatus.State is LocalLicenseState.Valid or LocalLicenseState.RefreshDue)
            {
                _licenseBadge.Text = "Licensed";
                _licenseBadge.ForeColor = licenseStatus.State == LocalLicenseState.Valid
                    ? UiTheme.Success
                    : UiTheme.Warning;
            }
            else
            {
                _licenseBadge.Text = "License required";
                _licenseBadge.ForeColor = UiTheme.Danger;
            }
        }

        /// <summary>
        /// Connecting, Reconnecting and Disconnecting share the amber dot; the default branch
        /// covers Disconnected and any state not listed.
        /// </summary>
        private void UpdateConnectionUi(VpnState state)
        {
            switch (state)
            {
                case VpnState.Connected:
                    _statusDot.Image = _dotConnected;
                    _statusText.Text = "Connected";
                    _statusText.ForeColor = UiTheme.Success;
                    _statusDetail.Text = "VPN connection is active";
                    break;
                case VpnState.Connecting:
                    _statusDot.Image = _dotConnecting;
                    _statusText.Text = "Connecting";
                    _statusText.ForeColor = UiTheme.Warning;
                    _statusDetail.Text = "Establishing the VPN connection...";
                    break;
                case VpnState.Reconnecting:
                    _statusDot.Image = _dotConnecting;
                    _statusText.Text = "Reconnecting";
                    _statusText.ForeColor = UiTheme.Warning;
                    _statusDetail.Text = "Re-establishing the VPN connection...";
                    break;
                case VpnState.Disconnecting:
                    _statusDot.Image = _dotConnecting;
                    _statusText.Text = "Disconnecting";
                    _statusText.ForeColor = UiTheme.Warning;
                    _statusDetail.Text = "Closing the VPN connection...";
                    break;
                case VpnState.AuthenticationFailed:
                    _statusDot.Image = _dotDisconnected;
                    _statusText.Text = "Authentication failed";
                    _statusText.ForeColor = UiTheme.Danger;
                    _statusDetail.Text = "Check the credentials or 2FA code and try again";
                    break;
                case VpnState.Error:
                    _statusDot.Image = _dotDisconnected;
                    _statusText.Text = "Connection error";
                    _statusText.ForeColor = UiTheme.Danger;
                    _statusDetail.Text = "OpenVPN reported a connection problem";
                    break;
                default:
                    _statusDot.Image = _dotDisconnected;
                    _statusText.Text = "Disconnected";
                    _statusText.ForeColor = Color.White;
                    _statusDetail.Text = "Ready to connect";
                    break;
            }
        }

        /// <summary>
        /// Three display cases: no stored secret gives a placeholder and a disabled copy button; a
        /// secret with ShowTotpInMainWindow off gives a masked code with copying still allowed;
        /// otherwise the live code and countdown are shown.
        /// </summary>
        private void UpdateAuthenticatorUi(AppConfig? config)
        {
            if (config is null)
            {
                return;
            }
            var hasSecret = TotpSecretStore.HasSecret();
            // The mode text depends on the secret only in manual mode; automatic mode shows the
            // same text whether or not a secret is stored.
            _twoFactorMode.Text = config.TwoFactorMode == TwoFactorMode.Automatic
                ? "Automatic 2FA"
                : hasSecret ? "Manual 2FA · authenticator available" : "Manual 2FA · code requested when connecting";

            if (!hasSecret)
            {
                _totpCode.Text = "--- ---";
                _totpCode.ForeColor = UiTheme.Muted;
                _totpFill.Width = 0;
                _copyCode.Enabled = false;
                return;
            }

            _copyCode.Enabled = true;
            if (!config.ShowTotpInMainWindow)
            {
                _totpCode.Text = "••• •••";
                _totpCode.ForeColor = UiTheme.Muted;
                _totpFill.Width = 0;
                return;
            }

            try
            {
                var code = TotpService.GetCurrentCode(config);
                _totpCode.Text = TotpGenerator.FormatCode(code.Code);
                _totpCode.ForeColor = Color.White;
                // A period of zero or less would divide by zero or give a negative ratio, so it
                // falls back to 30 seconds.
                var totalPeriod = config.TotpPeriod > 0 ? config.TotpPeriod : 30;
                // Example: with a 270-pixel track, a 30-second period and 15 seconds left, the
                // width is round(270 × 0.5) = 135. Math.Max keeps at least one pixel visible when
                // the ratio rounds to zero.
                _totpFill.Width = Math.Max(1, (int)Math.Round(_totpTrack.Width * (code.SecondsRemaining / (double)totalPeriod)));
            }
            catch
            {
                _totpCode.Text = "Unavailable";
                _totpCode.ForeColor = UiTheme.Danger;
                _totpFill.Width = 0;
                _copyCode.Enabled = false;
            }
        }

        private void UpdateActionUi(VpnState state)
        {
            // PSM is available only while connected; settings can be changed only in the idle or
            // failed states, so the config is not edited while a connection is starting, running
            // or closing.
            _psmButton.Enabled = state == VpnState.Connected;
            _settingsButton.Enabled = state is VpnState.Disconnected or VpnState.AuthenticationFailed or VpnState.Error;

            // While an action is in flight the button stays disabled and keeps its old text,
            // whatever state the poll reports.
            if (_actionRunning)
            {
                _primaryButton.Enabled = false;
                return;
            }

            switch (state)
            {
                case VpnState.Connected:
                    _primaryButton.Text = "Disconnect";
                    _primaryButton.Enabled = true;
                    break;
                case VpnState.Connecting:
                case VpnState.Reconnecting:
                    // "Cancel" maps to the disconnect path in PrimaryActionAsync, which treats
                    // Connecting and Reconnecting like Connected.
                    _primaryButton.Text = "Cancel";
                    _primaryButton.Enabled = true;
                    break;
                case VpnState.Disconnecting:
                    _primaryButton.Text = "Disconnecting...";
                    _primaryButton.Enabled = false;
                    break;
                default:
                    _primaryButton.Text = "Connect";
                    _primaryButton.Enabled = true;
                    break;
            }
        }

        /// <summary>
        /// The action is chosen from the state read at click time, not from the button text, so a
        /// state change between the last poll and the click is respected.
        /// </summary>
        private async Task PrimaryActionAsync()
        {
            if (_actionRunning)
            {
                return;
            }

            _actionRunning = true;
            try
            {
                var state = _getState();
                if (state is VpnState.Connected or VpnState.Connecting or VpnState.Reconnecting)
                {
                    await _disconnectAsync();
                }
                else if (state != VpnState.Disconnecting)
                {
                    await _connectAsync();
                }
            }
            finally
            {
                // Cleared in finally so a thrown connect or disconnect does not leave the button
                // disabled; RefreshNow then restores the button text and enabled state at once.
                _actionRunning = false;
                RefreshNow();
            }
        }

        private void CopyCurrentCode()
        {
            try
            {
                // The code is regenerated from a fresh config rather than taken from the label, so
                // copying also works while the code is masked.
                Clipboard.SetText(TotpService.GetCurrentCode(_getConfig()).Code);
                ShowCopyFeedback();
            }
            catch (Exception ex)
            {
                // Clipboard and code-generation failures are reported in a dialog instead of
                // escaping the click handler.
                MessageBox.Show(this, "The 2FA code could not be copied.\r\n\r\n" + ex.Message,
                    "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ShowCopyFeedback()
        {
            _copyFeedback.Text = "Copied";
            // Each copy starts its own one-shot timer that stops and disposes itself on its first
            // tick, clearing the "Copied" text after 1.4 seconds.
            var timer = new Timer { Interval = 1400 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                // The form may have been disposed before the one-shot timer fires, so the label is
                // only touched while the form is alive.
                if (!IsDisposed)
                {
                    _copyFeedback.Text = string.Empty;
                }
            };
            timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The null-conditional guards a Dispose that runs before the constructor has
                // assigned the timer.
                _timer?.Dispose();
                _dotConnected.Dispose();
                _dotConnecting.Dispose();
                _dotDisconnected.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Produces a short label from the version text: an "OpenVPN &lt;word&gt;" prefix if one is
        /// found, otherwise the text itself, cut to 32 characters plus "..." when longer; null or
        /// blank gives "Unknown".
        /// </summary>
        private static string ShortenOpenVpnVersion(string? version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return "Unknown";
            }

            var openVpnIndex = version.IndexOf("OpenVPN ", StringComparison.OrdinalIgnoreCase);
            if (openVpnIndex >= 0)
            {
                var rest = version.Substring(openVpnIndex);
                // The search starts just after "OpenVPN ", so it finds the space that ends the
                // version word. Example: for "x OpenVPN abc def", rest is "OpenVPN abc def", the
                // space is found at 11, and the result is "OpenVPN abc".
                var secondSpaceIndex = rest.IndexOf(' ', "OpenVPN ".Length);

                // The index must be strictly greater than the prefix length: a missing space (-1)
                // or a second space right after the prefix (8) means there is no version word, so
                // the code falls through to truncation.
                if (secondSpaceIndex > "OpenVPN ".Length)
                {
                    return rest.Substring(0, secondSpaceIndex);
                }
            }

            if (version.Length <= 32)
            {
                return version;
            }

            return version.Substring(0, 32) + "...";
        }
    }
}
