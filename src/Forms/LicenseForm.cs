/*
 * A dialog that shows the local licence state and runs activation, an online check and
 * deactivation through LicenseManager. Each button goes through RunAsync, which disables the
 * action buttons while one server call runs, shows any exception in a message box, and then
 * rebuilds the state text from the stored token. The form reports outcomes through properties
 * rather than its DialogResult: Deactivated after a successful deactivation, and Revoked with the
 * server's message after a definitive rejection. In both of these cases it closes itself.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using VeltaNex.Core;
using VeltaNex.Licensing;
using VeltaNex.Security;

namespace VeltaNex.Forms
{
    /// <summary>
    /// Shows the licence state, activates a licence key, and checks or deactivates the stored
    /// licence.
    /// </summary>
    internal sealed class LicenseForm : Form
    {
        private readonly Label _state;
        private readonly TextBox _key;
        private readonly Button _activate;
        private readonly Button _check;
        private readonly Button _deactivate;

        /// <summary>
        /// Set only just before the form closes itself; the owner reads them after ShowDialog
        /// returns.
        /// </summary>
        public bool Deactivated { get; private set; }
        public bool Revoked { get; private set; }
        public string RevocationMessage { get; private set; }

        public LicenseForm()
        {
            Text = "teltaVik VPN Helper - License";
            ClientSize = new Size(460, 265);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            UiTheme.ApplyForm(this);

            Label title = UiTheme.CreateLabel("License");
            title.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            title.Location = new Point(24, 18);
            Controls.Add(title);

            _state = UiTheme.CreateLabel(String.Empty);
            _state.Location = new Point(26, 55);
            _state.MaximumSize = new Size(410, 40);
            Controls.Add(_state);

            Label keyLabel = UiTheme.CreateLabel("License key", UiTheme.Muted);
            keyLabel.Location = new Point(26, 100);
            Controls.Add(keyLabel);
            _key = UiTheme.CreateTextBox();
            _key.Location = new Point(26, 124);
            _key.Size = new Size(288, 30);
            Controls.Add(_key);
            _activate = UiTheme.CreateButton("Activate", primary: true);
            _activate.Location = new Point(324, 120);
            _activate.Size = new Size(110, 36);
            // The async lambda acts as an event handler, so RunAsync's catch is what keeps a
            // server failure from escaping to the message loop.
            _activate.Click += async (s, e) => await ActivateAsync();
            Controls.Add(_activate);

            _check = UiTheme.CreateButton("Check now");
            _check.Location = new Point(26, 205);
            _check.Size = new Size(120, 38);
            _check.Click += async (s, e) => await CheckAsync();
            Controls.Add(_check);
            _deactivate = UiTheme.CreateButton("Deactivate");
            _deactivate.Location = new Point(156, 205);
            _deactivate.Size = new Size(120, 38);
            _deactivate.Click += async (s, e) => await DeactivateAsync();
            Controls.Add(_deactivate);

            Button close = UiTheme.CreateButton("Close");
            close.Location = new Point(334, 205);
            close.Size = new Size(100, 38);
            close.DialogResult = DialogResult.Cancel;
            Controls.Add(close);
            CancelButton = close;

            // Runs once during construction, so the state text and button enablement are right
            // before the form first shows.
            RefreshState();
        }

        private void RefreshState()
        {
            // Reads only the stored token; no server call happens here.
            LicenseStatus status = LicenseManager.GetLocalStatus();
            string text;
            switch (status.State)
            {
                case LocalLicenseState.Valid: text = "Licensed"; break;
                case LocalLicenseState.RefreshDue: text = "Licensed - an online check is due"; break;
                case LocalLicenseState.OnlineRequired: text = "An online license check is required"; break;
                case LocalLicenseState.Expired: text = "The license has expired"; break;
                case LocalLicenseState.Invalid: text = "The stored license is not valid on this device"; break;
                default: text = "No license is activated on this device"; break;
            }
            if (status.ExpiresAt.HasValue)
            {
                // Converts the UTC expiry to local time and formats it with "d", the short date
                // pattern of the user's culture.
                text += "\r\nExpires: " + status.ExpiresAt.Value.ToLocalTime().ToString("d");
            }
            _state.Text = text;
            // Green for Valid, amber for RefreshDue, and red for every other state, Missing
            // included.
            _state.ForeColor = status.State == LocalLicenseState.Valid ? UiTheme.Success : status.State == LocalLicenseState.RefreshDue ? UiTheme.Warning : UiTheme.Danger;
            // Check and Deactivate need a stored token. Activate is not touched here, so it stays
            // enabled.
            bool hasToken = LicenseTokenStore.HasToken();
            _check.Enabled = hasToken;
            _deactivate.Enabled = hasToken;
        }

        private async Task ActivateAsync()
        {
            // Trimmed so a pasted key with surrounding whitespace still works; an empty key never
            // reaches the server.
            string key = _key.Text.Trim();
            if (key.Length == 0)
            {
                MessageBox.Show(this, "Enter the license key.", "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            await RunAsync(async () =>
            {
                await LicenseManager.ActivateAsync(key);
                // The await in this lambda resumes on the UI thread because it has no
                // ConfigureAwait(false), so updating controls and showing a message box here is
                // allowed.
                RefreshState();
                MessageBox.Show(this, "The license was activated.", "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }

        private async Task CheckAsync()
        {
            await RunAsync(async () =>
            {
                try
                {
                    await LicenseManager.RefreshAsync();
                }
                catch (LicenseServerException ex) when (ex.IsDefinitiveRejection)
                {
                    Revoked = true;
                    RevocationMessage = ex.Message;
                    // Ends the owner's ShowDialog. RunAsync's finally still runs after this
                    // returns.
                    Close();
                    return;
                }
                RefreshState();
                MessageBox.Show(this, "The license is valid.", "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }

        private async Task DeactivateAsync()
        {
            await RunAsync(async () =>
            {
                await LicenseManager.DeactivateAsync();
                Deactivated = true;
                Close();
            });
        }

        /// <summary>
        /// Runs one server call at a time and shows its failure.
        /// </summary>
        private async Task RunAsync(Func<Task> action)
        {
            // Disables all three action buttons, so a second click cannot start another call while
            // this one is pending.
            _activate.Enabled = _check.Enabled = _deactivate.Enabled = false;
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Skipped once the form has been disposed. Otherwise only Activate is re-enabled
                // directly, and RefreshState re-enables Check and Deactivate only when a token is
                // stored.
                if (!IsDisposed)
                {
                    _activate.Enabled = true;
                    RefreshState();
                }
            }
        }
    }
}
