/*
 * A fixed-size dialog showing the product name, DisplayVersion and a contact link. Clicking the
 * link hands a mail link to TrayApplicationContext.OpenUrl. The one Close button is both accept
 * and cancel button and returns OK, so Enter and Esc both close the dialog.
 */
using System.Drawing;
using System.Windows.Forms;
using VeltaNex.Core;

namespace VeltaNex.Forms
{
    /// <summary>
    /// Contact Developer: the product, its version and the developer's address.
    /// </summary>
    internal sealed class DeveloperForm : Form
    {
        private const string ContactAddress = "support@teltavik.example";

        public DeveloperForm()
        {
            Text = "teltaVik VPN Helper - Contact Developer";
            ClientSize = new Size(400, 200);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            UiTheme.ApplyForm(this);

            Label title = UiTheme.CreateLabel("teltaVik VPN Helper");
            title.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            title.Location = new Point(24, 20);
            Controls.Add(title);

            // Reads the same ProductInfo constant that LicenseManager puts in its user agent, so
            // this dialog and the licence requests show one version.
            Label version = UiTheme.CreateLabel("Version " + ProductInfo.DisplayVersion, UiTheme.Muted);
            version.Location = new Point(26, 58);
            Controls.Add(version);

            Label contact = UiTheme.CreateLabel("Questions or problems? Write to the developer:", UiTheme.Muted);
            contact.Location = new Point(26, 92);
            Controls.Add(contact);

            LinkLabel mail = new LinkLabel { Text = ContactAddress, AutoSize = true, Location = new Point(26, 116), LinkColor = UiTheme.Primary, BackColor = Color.Transparent };
            mail.LinkClicked += (s, e) => TrayApplicationContext.OpenUrl("mailto:" + ContactAddress);
            Controls.Add(mail);

            Button close = UiTheme.CreateButton("Close");
            close.Location = new Point(276, 148);
            close.Size = new Size(100, 36);
            close.DialogResult = DialogResult.OK;
            Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;
        }
    }
}
