/*
 * A modal prompt that collects a 2FA code and returns OK only when the entered text, with spaces
 * removed, is not blank. The caller reads TwoFactorCode after ShowDialog. Cancel or Esc returns
 * Cancel with no check at all.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VeltaNex.Core;

namespace VeltaNex.Forms
{
    /// <summary>
    /// Asks for the 2FA code when manual 2FA is chosen; Cancel ends the connect.
    /// </summary>
    internal sealed class TwoFactorForm : Form
    {
        private readonly TextBox _code;

        public TwoFactorForm()
        {
            Text = "teltaVik VPN Helper - 2FA code";
            ClientSize = new Size(380, 185);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            UiTheme.ApplyForm(this);

            Label prompt = UiTheme.CreateLabel("Enter the current code from your authenticator app.", UiTheme.Muted);
            prompt.Location = new Point(24, 22);
            Controls.Add(prompt);

            _code = UiTheme.CreateTextBox();
            _code.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            _code.Location = new Point(24, 55);
            _code.Size = new Size(332, 36);
            Controls.Add(_code);

            // Connect has no DialogResult of its own, so Enter and clicks both go through
            // Ok_Click's blank check before the dialog can return OK.
            Button ok = UiTheme.CreateButton("Connect", primary: true);
            ok.Location = new Point(246, 125);
            ok.Size = new Size(110, 38);
            ok.Click += Ok_Click;
            Controls.Add(ok);

            Button cancel = UiTheme.CreateButton("Cancel");
            cancel.Location = new Point(126, 125);
            cancel.Size = new Size(110, 38);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string TwoFactorCode
        {
            // Removes every space, so "123 456" becomes "123456". Tabs or other whitespace inside
            // the code are kept; Trim only strips whitespace at the ends.
            get { return _code.Text.Replace(" ", String.Empty).Trim(); }
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrWhiteSpace(TwoFactorCode))
            {
                MessageBox.Show(this, "Enter the 2FA code.", "teltaVik VPN Helper", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Setting DialogResult on a modal form is what makes ShowDialog return OK.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
