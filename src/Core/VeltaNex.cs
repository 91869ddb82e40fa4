/*
 * Runs the app from the notification area: a tray icon and context menu drive an OpenVPN manager
 * (connect, disconnect, reconnect), show and copy a 2FA code, and open the dashboard and the
 * settings, license and update dialogs. Three WinForms timers run on the UI thread. One repaints
 * the status and the TOTP code every second, one polls a wait handle so the dashboard can be
 * raised from outside, and one re-validates the license daily. Flags such as _exiting,
 * _checkingForUpdate, _checkingLicense and _handlingLicenseRevocation keep async click and timer
 * handlers from overlapping between awaits. Both exit paths stop the timers, dispose every tray
 * resource and end the message loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VeltaNex.Forms;
using VeltaNex.Security;
using VeltaNex.TwoFactor;
namespace VeltaNex.Core
{
    /// <summary>
    /// Owns all tray UI objects and the VPN manager. MainForm receives getters and callbacks
    /// instead of these objects, so it always reads the current state and config through this
    /// class.
    /// </summary>
    internal sealed class TrayApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Not readonly because OpenSettings replaces it after a successful setup dialog. The
        /// MainForm getter () =&gt; _config then sees the new instance.
        /// </summary>
        private AppConfig _config;
        private readonly Vpn.OpenVpnManager _vpn;
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _menu;
        private readonly ToolStripLabel _statusItem;
        private readonly ToolStripMenuItem _openDashboardItem;
        private readonly ToolStripLabel _totpCaptionItem;
        private readonly TotpTrayControl _totpControl;
        private readonly ToolStripControlHost _totpHost;
        private readonly ToolStripMenuItem _copyTotpItem;
        private readonly ToolStripSeparator _totpSeparator;
        private readonly ToolStripMenuItem _connectItem;
        private readonly ToolStripMenuItem _disconnectItem;
        private readonly ToolStripMenuItem _reconnectItem;
        private readonly ToolStripMenuItem _psmItem;
        private readonly ToolStripMenuItem _settingsItem;
        private readonly ToolStripMenuItem _licenseItem;
        private readonly ToolStripMenuItem _updateItem;
        private readonly ToolStripMenuItem _developerItem;
        private readonly ToolStripMenuItem _exitItem;
        /// <summary>
        /// WinForms timers raise Tick on the UI thread, so their handlers can touch menu items and
        /// forms without Invoke.
        /// </summary>
        private readonly System.Windows.Forms.Timer _stateTimer;
        private readonly System.Windows.Forms.Timer _showEventTimer;
        private readonly System.Windows.Forms.Timer _licenseValidationTimer;
        /// <summary>
        /// Can be null; the 350 ms poll checks for null before waiting on it.
        /// </summary>
        private readonly EventWaitHandle _showEvent;
        private readonly MainForm _mainForm;
        private readonly Bitmap _dotConnected = Branding.CreateStatusDot(UiTheme.Success);
        private readonly Bitmap _dotConnecting = Branding.CreateStatusDot(UiTheme.Warning);
        private readonly Bitmap _dotDisconnected = Branding.CreateStatusDot(UiTheme.Danger);
        /// <summary>
        /// -1 matches no VpnState member, so the first UpdateStateUi call always sees a change and
        /// paints the initial state.
        /// </summary>
        private Vpn.VpnState _lastDisplayedState = (Vpn.VpnState)(-1);
        /// <summary>
        /// Cached by UpdateTotpUi. It is null while the TOTP host is hidden or generation failed,
        /// and CopyCurrentTotp then computes a fresh code.
        /// </summary>
        private string _lastTotpCode;
        /// <summary>
        /// Set once by either exit path and never cleared. It turns later exits, connects, window
        /// shows, license checks and update checks into no-ops.
        /// </summary>
        private bool _exiting;
        private bool _checkingForUpdate;
        private bool _checkingLicense;
        /// <summary>
        /// Stops revocation handling from nesting, for example a daily check firing while the
        /// revocation message box is still open.
        /// </summary>
        private bool _handlingLicenseRevocation;
        /// <summary>
        /// Loads and validates the config before building any UI, so an incomplete config throws
        /// InvalidOperationException to the caller and no tray icon appears. Menu items are added
        /// in display order, then handlers, the dashboard and the timers are wired, and an initial
        /// paint runs.
        /// </summary>
        public TrayApplicationContext(bool showMainWindowOnStart, EventWaitHandle showEvent)
        {
            _showEvent = showEvent;
            _config = ConfigStore.Load();
            if (_config == null || !_config.IsComplete()) throw new InvalidOperationException("VPN settings are incomplete.");
            _vpn = new Vpn.OpenVpnManager(_config);
            _menu = new ContextMenuStrip
            {
                BackColor = UiTheme.Panel,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F),
                ShowImageMargin = true,
                ImageScalingSize = new Size(16, 16),
                Padding = new Padding(3),
                Renderer = new DarkToolStripRenderer()
            };
            _statusItem = new ToolStripLabel("Status: Disconnected") { Image = _dotDisconnected, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold), Margin = new Padding(5, 7, 5, 7) };
            _menu.Items.Add(_statusItem);
            _openDashboardItem = new ToolStripMenuItem("Open teltaVik VPN Helper");
            _menu.Items.Add(_openDashboardItem);
            _menu.Items.Add(new ToolStripSeparator());
            _totpCaptionItem = new ToolStripLabel("2FA CODE") { ForeColor = UiTheme.Muted, Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold), Margin = new Padding(5, 4, 5, 1) };
            _menu.Items.Add(_totpCaptionItem);
            _totpControl = new TotpTrayControl();
            // AutoSize is off so the hosted TOTP control keeps a fixed 235x48 slot in the menu.
            _totpHost = new ToolStripControlHost(_totpControl) { AutoSize = false, Size = new Size(235, 48), Margin = new Padding(4, 0, 4, 0), Padding = new Padding(0) };
            _menu.Items.Add(_totpHost);
            _copyTotpItem = new ToolStripMenuItem("Copy 2FA Code");
            _menu.Items.Add(_copyTotpItem);
            _totpSeparator = new ToolStripSeparator();
            _menu.Items.Add(_totpSeparator);
            _connectItem = new ToolStripMenuItem("Connect"); _disconnectItem = new ToolStripMenuItem("Disconnect"); _reconnectItem = new ToolStripMenuItem("Reconnect"); _menu.Items.Add(_connectItem); _menu.Items.Add(_disconnectItem); _menu.Items.Add(_reconnectItem);
            _menu.Items.Add(new ToolStripSeparator());
            _psmItem = new ToolStripMenuItem("Open teltaVik PSM"); _menu.Items.Add(_psmItem);
            _menu.Items.Add(new ToolStripSeparator());
            _settingsItem = new ToolStripMenuItem("Settings"); _licenseItem = new ToolStripMenuItem("License"); _updateItem = new ToolStripMenuItem("Check for Updates"); _developerItem = new ToolStripMenuItem("Contact Developer"); _menu.Items.Add(_settingsItem); _menu.Items.Add(_licenseItem); _menu.Items.Add(_updateItem); _menu.Items.Add(_developerItem);
            _menu.Items.Add(new ToolStripSeparator());
            _exitItem = new ToolStripMenuItem("Exit"); _menu.Items.Add(_exitItem);
            _notifyIcon = new NotifyIcon { Icon = Branding.GetAppIcon(), Text = "teltaVik VPN Helper - Disconnected", ContextMenuStrip = _menu, Visible = true };
            _openDashboardItem.Click += (s, e) => ShowMainWindow();
            // These async lambdas are async void event handlers, so each awaited method handles
            // its own errors with message boxes.
            _connectItem.Click += async (s, e) => await ConnectAsync();
            _disconnectItem.Click += async (s, e) => await DisconnectAsync();
            _reconnectItem.Click += async (s, e) => await ReconnectAsync();
            _totpControl.Click += (s, e) => CopyCurrentTotp();
            _copyTotpItem.Click += (s, e) => CopyCurrentTotp();
            _psmItem.Click += (s, e) => OpenUrl("https://psm.example");
            _settingsItem.Click += (s, e) => OpenSettings();
            _licenseItem.Click += async (s, e) => await OpenLicenseAsync();
            _updateItem.Click += async (s, e) => await CheckForUpdatesAsync(true);
            _developerItem.Click += (s, e) => { using (var f = new DeveloperForm()) { f.ShowDialog(); } };
            _exitItem.Click += async (s, e) => await ExitAsync();
            _notifyIcon.DoubleClick += (s, e) => ShowMainWindow();
            // Passes ConnectAsync, DisconnectAsync and OpenSettings as delegates, so buttons on
            // the dashboard follow the same guards and error handling as the tray menu.
            _mainForm = new MainForm(() => _vpn.State, () => _config, ConnectAsync, DisconnectAsync, OpenSettings, () => OpenUrl("https://psm.example"));
            _stateTimer = new System.Windows.Forms.Timer{Interval=1000}; _stateTimer.Tick += (s,e) => { UpdateStateUi(); UpdateTotpUi(); }; _stateTimer.Start();
            // WaitOne(0) only tests the handle and never blocks the UI thread; a signaled handle
            // brings up the dashboard on the next tick.
            _showEventTimer = new System.Windows.Forms.Timer{Interval=350}; _showEventTimer.Tick += (s,e) => { if (_showEvent != null && _showEvent.WaitOne(0)) ShowMainWindow(); }; _showEventTimer.Start();
            // 24 * 60 * 60 * 1000 = 86,400,000 ms, one day, which fits in an int. The first
            // background check runs a day after startup, not at launch.
            _licenseValidationTimer = new System.Windows.Forms.Timer { Interval = 24 * 60 * 60 * 1000 };
            _licenseValidationTimer.Tick += async (s, e) => await ValidateLicenseInBackgroundAsync();
            _licenseValidationTimer.Start();
            // RefreshTotpVisibility must run first: UpdateTotpUi reads _totpHost.Available, which
            // reflects the visibility just set.
            RefreshTotpVisibility(); UpdateStateUi(); UpdateTotpUi();
            if (showMainWindowOnStart) _mainForm.ShowDashboard();
            if (_config.AutoCheckUpdates && Updates.UpdateManager.IsConfigured)
            {
                // One-shot timer: on its first tick, 3.5 s after startup, it stops and disposes
                // itself and then runs a silent update check.
                var updateTimer = new System.Windows.Forms.Timer { Interval = 3500 };
                updateTimer.Tick += async (s, e) => { updateTimer.Stop(); updateTimer.Dispose(); await CheckForUpdatesAsync(false); };
                updateTimer.Start();
            }
        }
        /// <summary>
        /// Checks the license and the exit flag, then ignores the call unless the VPN is
        /// Disconnected, AuthenticationFailed or Error. It then gets a 2FA code either from the
        /// stored TOTP secret or from a dialog, and passes it to the manager.
        /// </summary>
        private async Task ConnectAsync()
        {
            if (!Licensing.LicenseManager.EnsureLicensed()) return;
            if (_exiting) return;
            Vpn.VpnState state = _vpn.State;
            if (state == Vpn.VpnState.Connecting || state == Vpn.VpnState.Connected || state == Vpn.VpnState.Reconnecting || state == Vpn.VpnState.Disconnecting) return;
            string twoFactorCode = null;
            try
            {
                if (_config.TwoFactorMode == TwoFactorMode.Automatic)
                {
                    if (!TotpSecretStore.HasSecret())
                    {
                        MessageBox.Show("Automatic 2FA is selected, but no authenticator QR code is configured. Open Settings to import the QR code, or switch back to manual 2FA.", "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    TotpCode totp = TotpService.GetCurrentCode(_config);
                    // Avoids sending a code about to roll over. With SecondsRemaining = 2 it waits
                    // (2 + 1) * 1000 = 3000 ms, which lands in the next period, and regenerates
                    // the code.
                    if (totp.SecondsRemaining <= 2) { await Task.Delay((totp.SecondsRemaining + 1) * 1000); totp = TotpService.GetCurrentCode(_config); }
                    twoFactorCode = totp.Code;
                }
                else
                {
                    // Cancelling the prompt returns without connecting and without any message.
                    using (var prompt = new TwoFactorForm()) { if (prompt.ShowDialog() != DialogResult.OK) return; twoFactorCode = prompt.TwoFactorCode; }
                }
                await _vpn.ConnectAsync(twoFactorCode);
            }
            catch (Exception ex)
            {
                // The clock-sync hint is added only in automatic mode, where the code is generated
                // from the local clock.
                string advice = _config.TwoFactorMode == TwoFactorMode.Automatic ? "\r\n\r\nIf the generated 2FA code is being rejected, verify that Windows Date & Time is synchronized." : string.Empty;
                MessageBox.Show(ex.Message + advice, "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                twoFactorCode = null;
            }
        }
        /// <summary>
        /// Errors are shown rather than rethrown, so ReconnectAsync still tries to connect after a
        /// failed disconnect.
        /// </summary>
        private async Task DisconnectAsync() { try { await _vpn.DisconnectAsync(); } catch (Exception ex) { MessageBox.Show(ex.Message, "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Error); } }
        /// <summary>
        /// Rechecks _exiting after the disconnect, so an exit started meanwhile does not get a
        /// fresh connection.
        /// </summary>
        private async Task ReconnectAsync() { await DisconnectAsync(); if (!_exiting) await ConnectAsync(); }
        /// <summary>
        /// After the dialog closes, deactivation exits the app (disconnecting first), revocation
        /// goes through HandleLicenseRevokedAsync, and otherwise the dashboard is told the license
        /// may have changed.
        /// </summary>
        private async Task OpenLicenseAsync()
        {
            using (var form = new LicenseForm())
            {
                form.ShowDialog();
                if (form.Deactivated)
                {
                    await ExitAsync();
                    return;
                }
                if (form.Revoked)
                {
                    await HandleLicenseRevokedAsync(form.RevocationMessage);
                    return;
                }
                _mainForm.NotifyLicenseChanged();
            }
        }

        /// <summary>
        /// Skips the check when exiting, when a check or revocation is already running, or when no
        /// license token is stored.
        /// </summary>
        private async Task ValidateLicenseInBackgroundAsync()
        {
            if (_exiting || _checkingLicense || _handlingLicenseRevocation || !LicenseTokenStore.HasToken())
            {
                return;
            }

            _checkingLicense = true;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which NotifyLicenseChanged and
                // any revocation message box need.
                await Licensing.LicenseManager.RefreshAsync().ConfigureAwait(true);
                _mainForm.NotifyLicenseChanged();
            }
            catch (Licensing.LicenseServerException ex)
            {
                // Only a definitive rejection revokes; other license server errors are dropped
                // like network failures.
                if (ex.IsDefinitiveRejection)
                {
                    await HandleLicenseRevokedAsync(ex.Message);
                }
            }
            catch
            {
                // Network/server errors never interrupt an already-open VPN session.
            }
            finally
            {
                _checkingLicense = false;
            }
        }

        /// <summary>
        /// Disconnects any active or transitional session and warns the user. It then gives
        /// EnsureLicensed one chance; if that returns false, the app exits, otherwise the dashboard
        /// is refreshed.
        /// </summary>
        private async Task HandleLicenseRevokedAsync(string reason)
        {
            if (_handlingLicenseRevocation || _exiting)
            {
                return;
            }

            _handlingLicenseRevocation = true;
            try
            {
                switch (_vpn.State)
                {
                    case Vpn.VpnState.Connected:
                    case Vpn.VpnState.Connecting:
                    case Vpn.VpnState.Reconnecting:
                    case Vpn.VpnState.Disconnecting:
                        await DisconnectAsync();
                        break;
                }

                _mainForm.NotifyLicenseChanged();
                // A null or whitespace reason is replaced by a generic text before the fixed
                // closing line.
                MessageBox.Show(
                    (string.IsNullOrWhiteSpace(reason) ? "This license is no longer active." : reason) +
                    "\r\n\r\nA valid license is required to continue using teltaVik VPN Helper.",
                    "teltaVik VPN Helper",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                if (!Licensing.LicenseManager.EnsureLicensed())
                {
                    await ExitAsync();
                    return;
                }

                _mainForm.NotifyLicenseChanged();
            }
            finally
            {
                _handlingLicenseRevocation = false;
            }
        }

        private void OpenSettings() { var state = _vpn.State;
            // Settings open only when the VPN is Disconnected, AuthenticationFailed or Error.
            // After OK the config is reloaded from the store rather than taken from the form, and
            // it is applied to the manager, the TOTP items and the dashboard only if it is
            // complete.
            if (state != Vpn.VpnState.Disconnected && state != Vpn.VpnState.AuthenticationFailed && state != Vpn.VpnState.Error) { MessageBox.Show("Disconnect the VPN before changing connection settings.", "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Information); return; } using (var form = new SetupForm(_config, firstRun: false)) { if (form.ShowDialog() == DialogResult.OK) { AppConfig loaded = ConfigStore.Load(); if (loaded != null && loaded.IsComplete()) { _config = loaded; _vpn.UpdateConfig(loaded); RefreshTotpVisibility(); UpdateTotpUi(); _mainForm.NotifyConfigChanged(); } } } }
        /// <summary>
        /// The four TOTP menu items are shown or hidden together. They are shown only when the
        /// config asks for them and a secret is stored.
        /// </summary>
        private void RefreshTotpVisibility() { bool show = _config.ShowTotpInTray && TotpSecretStore.HasSecret(); _totpCaptionItem.Visible=show; _totpHost.Visible=show; _copyTotpItem.Visible=show; _totpSeparator.Visible=show; }
        /// <summary>
        /// Skips generation while the host is hidden. The ring period falls back to 30 when the
        /// configured period is zero or negative. Any exception switches the control to an
        /// unavailable text and disables copying.
        /// </summary>
        private void UpdateTotpUi() { if (!_totpHost.Available) { _lastTotpCode=null; return; } try { var totp=TotpService.GetCurrentCode(_config); _lastTotpCode=totp.Code; _totpControl.SetCode(TotpGenerator.FormatCode(totp.Code), totp.SecondsRemaining, _config.TotpPeriod > 0 ? _config.TotpPeriod : 30); _copyTotpItem.Enabled=true; } catch { _lastTotpCode=null; _totpControl.SetUnavailable("2FA unavailable"); _copyTotpItem.Enabled=false; } }
        private void ShowMainWindow() { if (_exiting) return; _mainForm.ShowDashboard(); }
        /// <summary>
        /// Uses the cached code when present, else generates one. Generation and clipboard errors
        /// both end in a warning box rather than an unhandled exception.
        /// </summary>
        private void CopyCurrentTotp() { try { if (string.IsNullOrWhiteSpace(_lastTotpCode)) _lastTotpCode=TotpService.GetCurrentCode(_config).Code; Clipboard.SetText(_lastTotpCode); _notifyIcon.BalloonTipTitle="teltaVik VPN Helper"; _notifyIcon.BalloonTipText="Current 2FA code copied to the clipboard."; _notifyIcon.BalloonTipIcon=ToolTipIcon.Info; _notifyIcon.ShowBalloonTip(1800); } catch (Exception ex) { MessageBox.Show("The 2FA code could not be copied.\r\n\r\n" + ex.Message, "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
        /// <summary>
        /// Repaints only when the state changes. The error balloons for AuthenticationFailed and
        /// Error therefore appear once per transition, not on every one-second tick.
        /// </summary>
        private void UpdateStateUi()
        {
            var state=_vpn.State;
            if(state==_lastDisplayedState) return;
            _lastDisplayedState=state;
            switch(state)
            {
                // The PSM item is enabled only while connected, and Settings is locked in every
                // state but Disconnected, AuthenticationFailed and Error.
                case Vpn.VpnState.Connected: SetStatus("Status: Connected",_dotConnected,"Connected"); _connectItem.Enabled=false; _disconnectItem.Enabled=true; _reconnectItem.Enabled=true; _psmItem.Enabled=true; _settingsItem.Enabled=false; break;
                case Vpn.VpnState.Connecting: SetStatus("Status: Connecting...",_dotConnecting,"Connecting"); _connectItem.Enabled=false; _disconnectItem.Enabled=true; _reconnectItem.Enabled=false; _psmItem.Enabled=false; _settingsItem.Enabled=false; break;
                case Vpn.VpnState.Reconnecting: SetStatus("Status: Reconnecting...",_dotConnecting,"Reconnecting"); _connectItem.Enabled=false; _disconnectItem.Enabled=true; _reconnectItem.Enabled=false; _psmItem.Enabled=false; _settingsItem.Enabled=false; break;
                case Vpn.VpnState.Disconnecting: SetStatus("Status: Disconnecting...",_dotConnecting,"Disconnecting"); _connectItem.Enabled=false; _disconnectItem.Enabled=false; _reconnectItem.Enabled=false; _psmItem.Enabled=false; _settingsItem.Enabled=false; break;
                case Vpn.VpnState.AuthenticationFailed: SetStatus("Status: Authentication failed",_dotDisconnected,"Authentication failed"); _connectItem.Enabled=true; _disconnectItem.Enabled=false; _reconnectItem.Enabled=true; _psmItem.Enabled=false; _settingsItem.Enabled=true; ShowErrorBalloon(_vpn.LastError ?? "The VPN server rejected the credentials."); break;
                case Vpn.VpnState.Error: SetStatus("Status: Connection error",_dotDisconnected,"Connection error"); _connectItem.Enabled=true; _disconnectItem.Enabled=false; _reconnectItem.Enabled=true; _psmItem.Enabled=false; _settingsItem.Enabled=true; ShowErrorBalloon(_vpn.LastError ?? "OpenVPN reported a connection error."); break;
                // Covers Disconnected and any unlisted value.
                default: SetStatus("Status: Disconnected",_dotDisconnected,"Disconnected"); _connectItem.Enabled=true; _disconnectItem.Enabled=false; _reconnectItem.Enabled=true; _psmItem.Enabled=false; _settingsItem.Enabled=true; break;
            }
        }
        /// <summary>
        /// NotifyIcon.Text has a length limit and throws when it is exceeded, so the tooltip
        /// suffixes are short state words.
        /// </summary>
        private void SetStatus(string menuText,Image image,string tooltipState) { _statusItem.Text=menuText; _statusItem.Image=image; _notifyIcon.Text="teltaVik VPN Helper - "+tooltipState; }
        /// <summary>
        /// Balloon errors are swallowed so a notification failure cannot break the state timer's
        /// tick.
        /// </summary>
        private void ShowErrorBalloon(string message) { try { _notifyIcon.BalloonTipTitle="teltaVik VPN Helper"; _notifyIcon.BalloonTipText=message; _notifyIcon.BalloonTipIcon=ToolTipIcon.Error; _notifyIcon.ShowBalloonTip(5000); } catch { } }
        /// <summary>
        /// userInitiated decides whether the not-configured and up-to-date messages appear;
        /// failures are shown either way. The flow is: fetch a manifest (null means no update),
        /// offer it, download with progress, disconnect if needed, launch the installer, then exit.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool userInitiated)
        {
            if (_checkingForUpdate || _exiting) return;
            if (!Updates.UpdateManager.IsConfigured) { if (userInitiated) MessageBox.Show("The update server is not configured in this test build yet.\r\n\r\nAfter v0.2.0 is tested, the update manifest will be connected to the production HTTPS URL.", "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The menu item stays disabled for the whole check. The finally block re-enables it
            // only if not exiting, because exit disposes the menu.
            _checkingForUpdate = true; _updateItem.Enabled = false;
            try
            {
                Updates.UpdateManifest manifest = await Updates.UpdateManager.CheckForUpdateAsync().ConfigureAwait(true);
                if (manifest == null) { if (userInitiated) MessageBox.Show("You're up to date.\r\n\r\nCurrent version: " + ProductInfo.DisplayVersion, "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                using (var offer = new UpdateAvailableForm(manifest)) { offer.ShowDialog(); if (!offer.UpdateRequested) return; }
                using (var progressForm = new UpdateProgressForm())
                {
                    progressForm.Show(); progressForm.Refresh();
                    // Progress<int> is created on the UI thread, so the download's reports are
                    // posted back to it and SetProgress can update the form.
                    var progress = new Progress<int>(progressForm.SetProgress);
                    string installer = await Updates.UpdateManager.DownloadInstallerAsync(manifest, progress).ConfigureAwait(true);
                    progressForm.SetStatus("Preparing installation...");
                    // Any state other than Disconnected triggers a disconnect, including
                    // AuthenticationFailed and Error.
                    if (_vpn.State != Vpn.VpnState.Disconnected) { progressForm.SetStatus("Disconnecting VPN..."); await _vpn.DisconnectAsync().ConfigureAwait(true); }
                    progressForm.SetStatus("Starting installer...");
                    Updates.UpdateManager.LaunchInstaller(installer);
                }
                // The exit path that skips disconnecting is used because the VPN was already
                // disconnected above, and the installer is already running.
                await ExitWithoutDisconnectAsync();
            }
            catch (Exception ex) { MessageBox.Show("The update could not be completed.\r\n\r\n" + ex.Message, "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _checkingForUpdate = false; if (!_exiting) _updateItem.Enabled = true; }
        }

        /// <summary>
        /// Mono 6 no longer hands links to the desktop's opener itself, so there it is called by name.
        /// </summary>
        internal static void OpenUrl(string url)
        {
            // Type.GetType("Mono.Runtime") returns null outside Mono, so there the URL goes to the
            // shell. Under Mono, xdg-open gets the URL wrapped in quotes.
            try { Process.Start(Type.GetType("Mono.Runtime") == null ? new ProcessStartInfo(url) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }); }
            catch (Exception ex) { MessageBox.Show("Could not open the website.\r\n\r\n" + ex.Message, "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        /// <summary>
        /// Sets the flag and stops the timers before disconnecting, so no tick or click runs
        /// against objects about to be disposed. A failed disconnect is ignored so exit always
        /// finishes. ExitThread then ends the message loop that runs this context.
        /// </summary>
        private async Task ExitAsync()
        {
            if(_exiting)return; _exiting=true; _stateTimer.Stop(); _showEventTimer.Stop();
            _licenseValidationTimer.Stop();
            try { await _vpn.DisconnectAsync(); } catch { }
            DisposeTrayResources();
            ExitThread();
        }
        /// <summary>
        /// Same teardown as ExitAsync without the disconnect; it returns a completed Task so
        /// callers can still await it.
        /// </summary>
        private Task ExitWithoutDisconnectAsync()
        {
            if(_exiting)return Task.CompletedTask; _exiting=true; _stateTimer.Stop(); _showEventTimer.Stop();
            _licenseValidationTimer.Stop();
            DisposeTrayResources();
            ExitThread();
            return Task.CompletedTask;
        }
        private void DisposeTrayResources()
        {
            // The IsDisposed check keeps the dashboard from being closed or disposed twice;
            // CloseForExit runs before Dispose.
            if(!_mainForm.IsDisposed) { _mainForm.CloseForExit(); _mainForm.Dispose(); }
            _vpn.Dispose(); _notifyIcon.Visible=false; _notifyIcon.Dispose(); _menu.Dispose(); _dotConnected.Dispose(); _dotConnecting.Dispose(); _dotDisconnected.Dispose(); _stateTimer.Dispose(); _showEventTimer.Dispose(); _licenseValidationTimer.Dispose();
        }
    }

    /// <summary>
    /// Manual asks for a code in a dialog on each connect; Automatic generates it from the stored
    /// TOTP secret.
    /// </summary>
    public enum TwoFactorMode { Manual, Automatic }
}
