/*
 * A modal settings dialog collects the VPN username, PIN, two-factor mode, authenticator secret,
 * profile, OpenVPN executable and startup and update preferences, and writes them only when Save
 * passes validation. Changes to the authenticator are first kept in the pending fields and the
 * removal flag, which sit on top of the secret read once at construction. HasEffectiveTotpSecret
 * and GetEffectiveTotpSecret decide which secret applies, UpdateTotpControls and
 * RefreshTotpPreview display it, and a one-second timer keeps the code preview current. The
 * browse, import and remove handlers only change in-memory state, so closing without saving leaves
 * the credential, secret and config stores as they were.
 */
namespace VeltaNex.Forms {
    using System;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    using VeltaNex.Core;
    using VeltaNex.Security;
    using VeltaNex.TwoFactor;
    using VeltaNex.Vpn;

    /// <summary>
    /// Used as a modal dialog: Cancel and a successful Save both set DialogResult, and only Save
    /// persists anything.
    /// </summary>
    internal sealed class SetupForm : Form {
        /// <summary>
        /// Never null after construction; supplies the starting values and the fallback for every
        /// field the user leaves alone.
        /// </summary>
        private readonly AppConfig _existing;
        /// <summary>
        /// On first run a PIN is required even if one is already stored.
        /// </summary>
        private readonly bool _firstRun;
        private readonly TextBox _username;
        private readonly TextBox _pin;
        private readonly RadioButton _manualTwoFactor;
        private readonly RadioButton _automaticTwoFactor;
        private readonly Label _totpStatus;
        private readonly Label _totpCurrentCode;
        private readonly Panel _totpProgressTrack;
        private readonly Panel _totpProgressFill;
        private readonly Button _importQr;
        private readonly Button _removeQr;
        private readonly CheckBox _showTotpInTray;
        private readonly CheckBox _showTotpInMainWindow;
        private readonly TextBox _profile;
        private readonly TextBox _openVpn;
        private readonly Label _openVpnVersion;
        private readonly CheckBox _startWithWindows;
        private readonly CheckBox _autoCheckUpdates;
        private readonly Button _saveButton;
        private readonly Timer _totpTimer;
        /// <summary>
        /// Null until Browse picks a file; Save copies the profile in only when this is set,
        /// otherwise it keeps the stored ProfilePath.
        /// </summary>
        private string _selectedProfileSource;
        /// <summary>
        /// Secret from a QR import that has not been saved yet; it takes priority over the loaded
        /// secret.
        /// </summary>
        private string _pendingTotpSecret;
        /// <summary>
        /// When true it hides both the pending and the loaded secret, and Save deletes the stored
        /// secret.
        /// </summary>
        private bool _removeTotpRequested;
        /// <summary>
        /// Issuer, account, digits, period and algorithm from the last QR import; when null, these
        /// values come from the existing config.
        /// </summary>
        private TotpProfile _pendingTotpProfile;
        /// <summary>
        /// Secret stored before the dialog opened, or null if none exists or reading it failed.
        /// </summary>
        private string _loadedTotpSecret;

        /// <summary>
        /// Builds every control, fills it from the existing config, then finds OpenVPN and starts
        /// the code preview.
        /// </summary>
        public SetupForm(AppConfig existing, bool firstRun) {
            // Replacing null with a default config means later reads of _existing need no null
            // checks.
            _existing = existing ?? new AppConfig();
            _firstRun = firstRun;
            Text = firstRun ? "teltaVik VPN Helper - Initial Setup" : "teltaVik VPN Helper - Settings";
            ClientSize = new Size(720, 760);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            UiTheme.ApplyForm(this);

            // A secret that cannot be read is treated as not configured, so the dialog still opens
            // and offers Import instead of failing.
            try {
                if (TotpSecretStore.HasSecret()) _loadedTotpSecret = TotpSecretStore.ReadSecret();
            } catch {
                _loadedTotpSecret = null;
            }

            Panel actions = new Panel {
                Dock = DockStyle.Bottom,
                Height = 68,
                BackColor = UiTheme.Background,
                Padding = new Padding(20, 12, 20, 12)
            };
            Controls.Add(actions);

            // The scroll height is larger than the visible client area, so the card column
            // scrolls; the last card starts at 914 and is 118 high, ending at 1032 and leaving
            // room below it.
            Panel content = new Panel {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = UiTheme.Background,
                AutoScrollMinSize = new Size(0, 1095)
            };
            Controls.Add(content);
            // Z-order decides how the docked panels lay out; content is brought forward last so it
            // fills only the area above the Save and Cancel bar.
            actions.BringToFront();
            content.BringToFront();

            PictureBox logo = new PictureBox {
                Location = new Point(31, 22),
                Size = new Size(62, 62),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = Branding.LoadLogo()
            };
            content.Controls.Add(logo);
            Label title = UiTheme.CreateLabel("teltaVik VPN Helper", null);
            title.Font = new Font("Segoe UI", 22f, FontStyle.Bold);
            title.Location = new Point(110, 24);
            content.Controls.Add(title);
            Label subtitle = UiTheme.CreateLabel(firstRun ? "Set up your VPN connection" : "Manage your connection, authenticator and updates", UiTheme.Muted);
            subtitle.Font = new Font("Segoe UI", 10.5f);
            subtitle.Location = new Point(113, 67);
            content.Controls.Add(subtitle);

            Panel accountCard = UiTheme.CreateCard();
            accountCard.Location = new Point(30, 112);
            accountCard.Size = new Size(644, 150);
            content.Controls.Add(accountCard);
            Label accountTitle = UiTheme.CreateSectionLabel("Account");
            accountTitle.Location = new Point(18, 15);
            accountCard.Controls.Add(accountTitle);
            Label lblUsername = UiTheme.CreateLabel("Username", UiTheme.Muted);
            lblUsername.Location = new Point(18, 43);
            accountCard.Controls.Add(lblUsername);
            _username = UiTheme.CreateTextBox();
            _username.Location = new Point(18, 68);
            _username.Size = new Size(292, 30);
            // Only the username is prefilled; the PIN box always starts empty, because Save writes
            // a PIN only when one is typed.
            _username.Text = _existing.Username ?? string.Empty;
            accountCard.Controls.Add(_username);
            Label lblPin = UiTheme.CreateLabel(firstRun ? "PIN" : "PIN  (leave blank to keep current PIN)", UiTheme.Muted);
            lblPin.Location = new Point(329, 43);
            accountCard.Controls.Add(lblPin);
            _pin = UiTheme.CreateTextBox();
            _pin.Location = new Point(329, 68);
            _pin.Size = new Size(279, 30);
            _pin.UseSystemPasswordChar = true;
            accountCard.Controls.Add(_pin);
            Label pinHint = UiTheme.CreateLabel("Your PIN is encrypted for the current Windows user.", UiTheme.Muted);
            pinHint.Font = new Font("Segoe UI", 8.7f);
            pinHint.Location = new Point(18, 111);
            accountCard.Controls.Add(pinHint);

            Panel twoFactorCard = UiTheme.CreateCard();
            twoFactorCard.Location = new Point(30, 277);
            twoFactorCard.Size = new Size(644, 310);
            content.Controls.Add(twoFactorCard);
            Label authTitle = UiTheme.CreateSectionLabel("Two-factor authentication");
            authTitle.Location = new Point(18, 15);
            twoFactorCard.Controls.Add(authTitle);

            _manualTwoFactor = UiTheme.CreateRadioButton("Ask me for the 2FA code when I connect");
            _manualTwoFactor.Location = new Point(18, 43);
            // Manual is selected for every mode other than Automatic, so exactly one of the two
            // radios starts checked.
            _manualTwoFactor.Checked = _existing.TwoFactorMode != TwoFactorMode.Automatic;
            _manualTwoFactor.CheckedChanged += delegate { UpdateTotpControls(); };
            twoFactorCard.Controls.Add(_manualTwoFactor);

            _automaticTwoFactor = UiTheme.CreateRadioButton("Generate the 2FA code automatically from my authenticator QR");
            _automaticTwoFactor.Location = new Point(18, 70);
            _automaticTwoFactor.Checked = _existing.TwoFactorMode == TwoFactorMode.Automatic;
            _automaticTwoFactor.CheckedChanged += delegate { UpdateTotpControls(); };
            twoFactorCard.Controls.Add(_automaticTwoFactor);

            _totpStatus = UiTheme.CreateLabel("Authenticator: Not configured", UiTheme.Muted);
            _totpStatus.Font = new Font("Segoe UI Semibold", 9.3f, FontStyle.Bold);
            _totpStatus.Location = new Point(18, 105);
            _totpStatus.MaximumSize = new Size(590, 36);
            twoFactorCard.Controls.Add(_totpStatus);

            _totpCurrentCode = UiTheme.CreateLabel("--- ---", null);
            _totpCurrentCode.Font = new Font("Segoe UI", 18f, FontStyle.Bold);
            _totpCurrentCode.Location = new Point(18, 145);
            twoFactorCard.Controls.Add(_totpCurrentCode);

            // The fill panel is a child of this 255-pixel track, and its width is set by
            // RefreshTotpPreview in proportion to the seconds left.
            _totpProgressTrack = new Panel { Location = new Point(20, 181), Size = new Size(255, 4), BackColor = UiTheme.Border };
            twoFactorCard.Controls.Add(_totpProgressTrack);
            _totpProgressFill = new Panel { Location = new Point(0, 0), Size = new Size(0, 4), BackColor = UiTheme.Primary };
            _totpProgressTrack.Controls.Add(_totpProgressFill);

            // Initial caption only; UpdateTotpControls replaces it based on the effective secret,
            // which also takes staged imports and removals into account.
            _importQr = UiTheme.CreateButton(_loadedTotpSecret == null ? "Import QR code" : "Replace QR code");
            _importQr.Location = new Point(313, 145);
            _importQr.Size = new Size(142, 36);
            _importQr.Click += ImportQr_Click;
            twoFactorCard.Controls.Add(_importQr);

            _removeQr = UiTheme.CreateButton("Remove 2FA", false);
            _removeQr.Location = new Point(466, 145);
            _removeQr.Size = new Size(142, 36);
            _removeQr.Click += RemoveQr_Click;
            twoFactorCard.Controls.Add(_removeQr);

            _showTotpInTray = UiTheme.CreateCheckBox("Show the current 2FA code in the tray menu");
            _showTotpInTray.Location = new Point(18, 205);
            _showTotpInTray.Checked = _existing.ShowTotpInTray;
            twoFactorCard.Controls.Add(_showTotpInTray);

            _showTotpInMainWindow = UiTheme.CreateCheckBox("Show the current 2FA code in the main window");
            _showTotpInMainWindow.Location = new Point(18, 232);
            _showTotpInMainWindow.Checked = _existing.ShowTotpInMainWindow;
            twoFactorCard.Controls.Add(_showTotpInMainWindow);

            Label authNote = UiTheme.CreateLabel("Automatic mode stores the authenticator secret encrypted with Windows DPAPI. The QR image itself is never saved.", UiTheme.Muted);
            authNote.Font = new Font("Segoe UI", 8.5f);
            authNote.Location = new Point(18, 263);
            authNote.MaximumSize = new Size(590, 34);
            twoFactorCard.Controls.Add(authNote);

            Panel profileCard = UiTheme.CreateCard();
            profileCard.Location = new Point(30, 602);
            profileCard.Size = new Size(644, 116);
            content.Controls.Add(profileCard);
            Label profileTitle = UiTheme.CreateSectionLabel("VPN profile");
            profileTitle.Location = new Point(18, 15);
            profileCard.Controls.Add(profileTitle);
            _profile = UiTheme.CreateTextBox();
            _profile.Location = new Point(18, 45);
            _profile.Size = new Size(465, 30);
            // Read-only, so the path changes only through Browse; it shows either the stored
            // imported path or the newly chosen source.
            _profile.ReadOnly = true;
            _profile.Text = _existing.ProfilePath ?? string.Empty;
            profileCard.Controls.Add(_profile);
            Button browseProfile = UiTheme.CreateButton("Browse...", false);
            browseProfile.Location = new Point(493, 42);
            browseProfile.Size = new Size(115, 36);
            browseProfile.Click += BrowseProfile_Click;
            profileCard.Controls.Add(browseProfile);
            Label profileNote = UiTheme.CreateLabel("The profile and referenced certificate/key files are copied into the app's private profile folder.", UiTheme.Muted);
            profileNote.Font = new Font("Segoe UI", 8.5f);
            profileNote.Location = new Point(18, 84);
            profileCard.Controls.Add(profileNote);

            Panel ovpnCard = UiTheme.CreateCard();
            ovpnCard.Location = new Point(30, 733);
            ovpnCard.Size = new Size(644, 166);
            content.Controls.Add(ovpnCard);
            Label ovpnTitle = UiTheme.CreateSectionLabel("OpenVPN Community");
            ovpnTitle.Location = new Point(18, 15);
            ovpnCard.Controls.Add(ovpnTitle);
            _openVpn = UiTheme.CreateTextBox();
            _openVpn.Location = new Point(18, 45);
            _openVpn.Size = new Size(381, 30);
            _openVpn.ReadOnly = true;
            // Read-only; filled only by detection, Browse, or the saved path when detection finds
            // nothing.
            ovpnCard.Controls.Add(_openVpn);
            Button detectButton = UiTheme.CreateButton("Detect", false);
            detectButton.Location = new Point(409, 42);
            detectButton.Size = new Size(86, 36);
            detectButton.Click += delegate { DetectOpenVpn(); };
            ovpnCard.Controls.Add(detectButton);
            Button browseOvpn = UiTheme.CreateButton("Browse...", false);
            browseOvpn.Location = new Point(505, 42);
            browseOvpn.Size = new Size(103, 36);
            browseOvpn.Click += BrowseOpenVpn_Click;
            ovpnCard.Controls.Add(browseOvpn);
            _openVpnVersion = UiTheme.CreateLabel(string.Empty, UiTheme.Muted);
            _openVpnVersion.Font = new Font("Segoe UI", 8.7f);
            _openVpnVersion.Location = new Point(18, 86);
            _openVpnVersion.MaximumSize = new Size(590, 38);
            ovpnCard.Controls.Add(_openVpnVersion);
            Button download = UiTheme.CreateButton("Official OpenVPN download page", false);
            download.Location = new Point(18, 118);
            download.Size = new Size(225, 34);
            download.Click += delegate { TrayApplicationContext.OpenUrl("https://openvpn.net/community/"); };
            ovpnCard.Controls.Add(download);

            Panel preferencesCard = UiTheme.CreateCard();
            preferencesCard.Location = new Point(30, 914);
            preferencesCard.Size = new Size(644, 118);
            content.Controls.Add(preferencesCard);
            Label prefsTitle = UiTheme.CreateSectionLabel("Preferences");
            prefsTitle.Location = new Point(18, 15);
            preferencesCard.Controls.Add(prefsTitle);
            _startWithWindows = UiTheme.CreateCheckBox("Start teltaVik VPN Helper with Windows");
            _startWithWindows.Location = new Point(18, 44);
            // Checked if the config asks for it or if the startup entry is already enabled, so
            // saving keeps an enabled entry unless the user unchecks it.
            _startWithWindows.Checked = _existing.StartWithWindows || StartupManager.IsEnabled();
            preferencesCard.Controls.Add(_startWithWindows);
            _autoCheckUpdates = UiTheme.CreateCheckBox("Automatically check for updates");
            _autoCheckUpdates.Location = new Point(18, 75);
            _autoCheckUpdates.Checked = _existing.AutoCheckUpdates;
            preferencesCard.Controls.Add(_autoCheckUpdates);

            Button cancel = UiTheme.CreateButton("Cancel", false);
            cancel.Size = new Size(112, 40);
            cancel.Location = new Point(454, 14);
            // DialogResult.Cancel on the button closes the modal dialog without running any save
            // logic.
            cancel.DialogResult = DialogResult.Cancel;
            actions.Controls.Add(cancel);
            _saveButton = UiTheme.CreateButton(firstRun ? "Save setup" : "Save");
            _saveButton.Size = new Size(120, 40);
            _saveButton.Location = new Point(576, 14);
            _saveButton.Click += SaveButton_Click;
            actions.Controls.Add(_saveButton);
            // Enter runs the same validated save as the Save button, and Esc acts as Cancel.
            AcceptButton = _saveButton;
            CancelButton = cancel;

            // The saved path is passed to Find as a hint. If nothing is found, the saved path is
            // still shown with its version, and if both are blank the field stays empty until the
            // user detects or browses.
            string detected = OpenVpnLocator.Find(_existing.OpenVpnExePath);
            if (!string.IsNullOrWhiteSpace(detected)) {
                SetOpenVpnPath(detected);
            } else if (!string.IsNullOrWhiteSpace(_existing.OpenVpnExePath)) {
                _openVpn.Text = _existing.OpenVpnExePath;
                UpdateVersionLabel();
            }

            // Ticks once a second so the preview code and progress bar follow the real TOTP
            // period.
            _totpTimer = new Timer { Interval = 1000 };
            _totpTimer.Tick += delegate { RefreshTotpPreview(); };
            _totpTimer.Start();
            // Runs once before the first tick so the status, button states and code appear at once
            // rather than after a second.
            UpdateTotpControls();
            RefreshTotpPreview();
            // Stopping the timer here prevents ticks against a closed form, and clearing both
            // fields drops the form's references to the secrets.
            FormClosed += delegate {
                _totpTimer.Stop();
                _totpTimer.Dispose();
                _loadedTotpSecret = null;
                _pendingTotpSecret = null;
            };
        }

        /// <summary>
        /// Removal wins over everything; otherwise either a staged or a loaded secret counts as
        /// configured.
        /// </summary>
        private bool HasEffectiveTotpSecret() {
            if (_removeTotpRequested) return false;
            return !string.IsNullOrWhiteSpace(_pendingTotpSecret) || !string.IsNullOrWhiteSpace(_loadedTotpSecret);
        }

        /// <summary>
        /// Example: loaded secret A with imported B gives B; after Remove it gives null, even
        /// though _loadedTotpSecret still holds A.
        /// </summary>
        private string GetEffectiveTotpSecret() {
            if (_removeTotpRequested) return null;
            return string.IsNullOrWhiteSpace(_pendingTotpSecret) ? _loadedTotpSecret : _pendingTotpSecret;
        }

        /// <summary>
        /// The remove button and both display checkboxes are enabled only while a secret applies.
        /// The status shows a warning when Automatic is chosen without a secret, success with the
        /// issuer and account when a secret applies, and muted text otherwise.
        /// </summary>
        private void UpdateTotpControls() {
            bool configured = HasEffectiveTotpSecret();
            _removeQr.Enabled = configured;
            _showTotpInTray.Enabled = configured;
            _showTotpInMainWindow.Enabled = configured;
            if (_automaticTwoFactor.Checked && !configured) {
                _totpStatus.Text = "Authenticator: Required for automatic mode";
                _totpStatus.ForeColor = UiTheme.Warning;
            } else if (configured) {
                // Issuer and account come from the staged import if there is one, otherwise from
                // the saved config.
                string issuer = _pendingTotpProfile != null ? _pendingTotpProfile.Issuer : _existing.TotpIssuer;
                string account = _pendingTotpProfile != null ? _pendingTotpProfile.Account : _existing.TotpAccount;
                // Example: issuer "X" and account "Y" give " - X / Y"; an account alone gives " /
                // Y"; neither gives an empty suffix.
                string label = string.Empty;
                if (!string.IsNullOrWhiteSpace(issuer)) label = " - " + issuer;
                if (!string.IsNullOrWhiteSpace(account)) label += " / " + account;
                _totpStatus.Text = "Authenticator: Configured" + label;
                _totpStatus.ForeColor = UiTheme.Success;
            } else {
                _totpStatus.Text = "Authenticator: Not configured";
                _totpStatus.ForeColor = UiTheme.Muted;
            }
            _importQr.Text = configured ? "Replace QR code" : "Import QR code";
        }

        /// <summary>
        /// Called on every timer tick and after each import or removal; with no effective secret it
        /// shows placeholder dashes and an empty bar.
        /// </summary>
        private void RefreshTotpPreview() {
            string secret = GetEffectiveTotpSecret();
            if (string.IsNullOrWhiteSpace(secret)) {
                _totpCurrentCode.Text = "--- ---";
                _totpProgressFill.Width = 0;
                return;
            }
            try {
                // Digits, period and algorithm default to 6, 30 and SHA1 when the saved config has
                // none, the same defaults Save writes.
                int digits = _pendingTotpProfile != null ? _pendingTotpProfile.Digits : (_existing.TotpDigits > 0 ? _existing.TotpDigits : 6);
                int period = _pendingTotpProfile != null ? _pendingTotpProfile.Period : (_existing.TotpPeriod > 0 ? _existing.TotpPeriod : 30);
                string algorithm = _pendingTotpProfile != null ? _pendingTotpProfile.Algorithm : (string.IsNullOrWhiteSpace(_existing.TotpAlgorithm) ? "SHA1" : _existing.TotpAlgorithm);
                TotpCode current = TotpGenerator.Generate(secret, digits, period, algorithm);
                _totpCurrentCode.Text = TotpGenerator.FormatCode(current.Code);
                // Example: a 255-pixel track, period 30 and 15 seconds left give Math.Round(127.5)
                // = 128; Math.Max keeps at least one pixel visible when the remainder reaches 0.
                _totpProgressFill.Width = Math.Max(1, (int)Math.Round(_totpProgressTrack.Width * ((double)current.SecondsRemaining / period)));
            } catch {
                _totpCurrentCode.Text = "Error";
                _totpProgressFill.Width = 0;
            }
        }

        /// <summary>
        /// Stages a secret and its settings from a QR image; nothing is written until Save.
        /// </summary>
        private void ImportQr_Click(object sender, EventArgs e) {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Title = "Select authenticator QR-code image";
                dialog.Filter = "Image files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All files (*.*)|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try {
                    // If Import throws, none of the fields have changed yet, so the earlier staged
                    // or loaded state stays as it was.
                    TotpProfile profile = QrCodeImporter.Import(dialog.FileName);
                    _pendingTotpProfile = profile;
                    _pendingTotpSecret = profile.Secret;
                    // Clears any earlier Remove, so the new secret is used and Save stores it
                    // instead of deleting.
                    _removeTotpRequested = false;
                    // Switching to Automatic may already raise CheckedChanged, but the explicit
                    // calls below also refresh the status and code when Automatic was already
                    // selected.
                    _automaticTwoFactor.Checked = true;
                    UpdateTotpControls();
                    RefreshTotpPreview();
                    MessageBox.Show(this, "Authenticator QR code imported successfully.\r\n\r\nCompare the current 6-digit code shown here with your authenticator app before saving.", "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception ex) {
                    MessageBox.Show(this, ex.Message, "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Stages removal after confirmation; the stored secret is deleted only when Save runs.
        /// </summary>
        private void RemoveQr_Click(object sender, EventArgs e) {
            if (!HasEffectiveTotpSecret()) return;
            if (MessageBox.Show(this, "Remove the saved authenticator from teltaVik VPN Helper?\r\n\r\nThis does not change the authenticator configuration on the VPN server. You will need to enter the 2FA code manually unless you import the QR code again.", "teltaVik VPN Helper", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _pendingTotpSecret = null;
            _pendingTotpProfile = null;
            _removeTotpRequested = true;
            // Automatic is cleared and Manual set explicitly, because Automatic without a secret
            // would fail Save's validation.
            _automaticTwoFactor.Checked = false;
            _manualTwoFactor.Checked = true;
            // Unchecked here so the options are not left checked while disabled; Save also forces
            // them false when no secret applies.
            _showTotpInTray.Checked = false;
            _showTotpInMainWindow.Checked = false;
            UpdateTotpControls();
            RefreshTotpPreview();
        }

        /// <summary>
        /// Only records the chosen file; copying the profile happens in Save, so cancelling leaves
        /// the stored profile unchanged.
        /// </summary>
        private void BrowseProfile_Click(object sender, EventArgs e) {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Title = "Select OpenVPN profile";
                dialog.Filter = "OpenVPN profiles (*.ovpn)|*.ovpn|All files (*.*)|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    _selectedProfileSource = dialog.FileName;
                    _profile.Text = dialog.FileName;
                }
            }
        }

        private void BrowseOpenVpn_Click(object sender, EventArgs e) {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Title = "Select openvpn.exe";
                dialog.Filter = "OpenVPN executable (openvpn.exe)|openvpn.exe|Executables (*.exe)|*.exe";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) == DialogResult.OK) SetOpenVpnPath(dialog.FileName);
            }
        }

        /// <summary>
        /// The current text is passed as a hint; when nothing is found a warning is shown and the
        /// field is left unchanged.
        /// </summary>
        private void DetectOpenVpn() {
            string detected = OpenVpnLocator.Find(_openVpn.Text);
            if (string.IsNullOrWhiteSpace(detected)) {
                MessageBox.Show(this, "OpenVPN Community Edition was not found in its normal installation folder. Install it from the official OpenVPN site, or use Browse to select openvpn.exe.", "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SetOpenVpnPath(detected);
        }

        /// <summary>
        /// Stores the absolute form of the path, then refreshes the version label from the same
        /// text.
        /// </summary>
        private void SetOpenVpnPath(string path) {
            _openVpn.Text = Path.GetFullPath(path);
            UpdateVersionLabel();
        }

        private void UpdateVersionLabel() {
            string version = OpenVpnLocator.GetVersion(_openVpn.Text);
            _openVpnVersion.Text = "Detected: " + version;
        }

        /// <summary>
        /// All validation runs before any store is written, so a missing username, PIN, secret,
        /// executable or profile stops the save with a message and nothing persisted.
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e) {
            try {
                // Disabled for the whole save so repeated clicks or Enter presses cannot start a
                // second save; the finally block re-enables it.
                _saveButton.Enabled = false;
                string username = _username.Text.Trim();
                if (string.IsNullOrWhiteSpace(username)) throw new InvalidOperationException("Enter the VPN username.");
                // A later edit may leave the PIN blank only when a PIN is already stored.
                if (_firstRun || !CredentialStore.HasPin()) {
                    if (string.IsNullOrWhiteSpace(_pin.Text)) throw new InvalidOperationException("Enter the VPN PIN.");
                }
                if (_automaticTwoFactor.Checked && !HasEffectiveTotpSecret()) throw new InvalidOperationException("Automatic 2FA requires an authenticator QR code. Import the QR code or select manual 2FA mode.");
                string ovpn = _openVpn.Text.Trim();
                // The path must point to an existing file, because this form relies on OpenVPN
                // being installed.
                if (string.IsNullOrWhiteSpace(ovpn) || !File.Exists(ovpn)) throw new InvalidOperationException("Select a valid OpenVPN Community openvpn.exe file.");
                string profilePath = _existing.ProfilePath;
                // The profile is imported before the PIN or secret are written, so a failed import
                // ends the save before either store changes.
                if (!string.IsNullOrWhiteSpace(_selectedProfileSource)) {
                    ProfileImportResult imported = ProfileImporter.Import(_selectedProfileSource);
                    profilePath = imported.ImportedProfilePath;
                }
                // Also catches a stored profile path whose file has since been deleted.
                if (string.IsNullOrWhiteSpace(profilePath) || !File.Exists(profilePath)) throw new InvalidOperationException("Select a valid .ovpn profile.");
                // A blank PIN keeps the stored one.
                if (!string.IsNullOrWhiteSpace(_pin.Text)) CredentialStore.SavePin(_pin.Text);
                // Removal deletes the stored secret, a staged import replaces it, and with neither
                // the loaded secret is left as it is.
                if (_removeTotpRequested) TotpSecretStore.DeleteSecret();
                else if (!string.IsNullOrWhiteSpace(_pendingTotpSecret)) TotpSecretStore.SaveSecret(_pendingTotpSecret);
                TotpProfile profile = _pendingTotpProfile;
                // TOTP settings come from the staged import, or else from the existing config with
                // 6, 30 and SHA1 as defaults; the display options are kept only while a secret
                // applies.
                AppConfig config = new AppConfig {
                    Version = 2,
                    Username = username,
                    ProfilePath = profilePath,
                    OpenVpnExePath = Path.GetFullPath(ovpn),
                    StartWithWindows = _startWithWindows.Checked,
                    TwoFactorMode = _automaticTwoFactor.Checked ? TwoFactorMode.Automatic : TwoFactorMode.Manual,
                    TotpIssuer = profile != null ? profile.Issuer : _existing.TotpIssuer,
                    TotpAccount = profile != null ? profile.Account : _existing.TotpAccount,
                    TotpDigits = profile != null ? profile.Digits : (_existing.TotpDigits > 0 ? _existing.TotpDigits : 6),
                    TotpPeriod = profile != null ? profile.Period : (_existing.TotpPeriod > 0 ? _existing.TotpPeriod : 30),
                    TotpAlgorithm = profile != null ? profile.Algorithm : (string.IsNullOrWhiteSpace(_existing.TotpAlgorithm) ? "SHA1" : _existing.TotpAlgorithm),
                    ShowTotpInTray = HasEffectiveTotpSecret() && _showTotpInTray.Checked,
                    ShowTotpInMainWindow = HasEffectiveTotpSecret() && _showTotpInMainWindow.Checked,
                    AutoCheckUpdates = _autoCheckUpdates.Checked
                };
                // After a removal the TOTP settings go back to their defaults and the mode is
                // forced to Manual, overriding the values assigned above.
                if (_removeTotpRequested) {
                    config.TotpIssuer = null;
                    config.TotpAccount = null;
                    config.TotpDigits = 6;
                    config.TotpPeriod = 30;
                    config.TotpAlgorithm = "SHA1";
                    config.ShowTotpInTray = false;
                    config.ShowTotpInMainWindow = false;
                    config.TwoFactorMode = TwoFactorMode.Manual;
                }
                // The config is written after the PIN and secret, then the startup setting is
                // applied, and the dialog closes with OK only if all of these succeed.
                ConfigStore.Save(config);
                StartupManager.SetEnabled(config.StartWithWindows);
                DialogResult = DialogResult.OK;
                Close();
            } catch (Exception ex) {
                MessageBox.Show(this, ex.Message, "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                _saveButton.Enabled = true;
            }
        }
    }
}
