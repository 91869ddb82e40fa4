/*
 * Two dialogs for the update flow. The first presents an UpdateManifest and records whether the
 * user chose to install; the second shows download progress and status text. UpdateAvailableForm
 * reports through UpdateRequested rather than its DialogResult, so callers check that property
 * after ShowDialog. UpdateProgressForm has no control box and no button, so only the code driving
 * the update can close it; that code pushes changes through SetProgress and SetStatus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VeltaNex.Core;
using VeltaNex.Updates;

namespace VeltaNex.Forms
{
    /// <summary>
    /// Offers a newer version; "Install update" sets UpdateRequested.
    /// </summary>
    internal sealed class UpdateAvailableForm : Form
    {
        public bool UpdateRequested { get; private set; }

        public UpdateAvailableForm(UpdateManifest manifest)
        {
            Text = "teltaVik VPN Helper - Update available";
            ClientSize = new Size(460, 330);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            UiTheme.ApplyForm(this);

            Label title = UiTheme.CreateLabel("A new version is available");
            title.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            title.Location = new Point(24, 18);
            Controls.Add(title);

            // The current version comes from ProductInfo and the new one from the manifest as
            // given; no comparison is made here.
            Label versions = UiTheme.CreateLabel("Current version: " + ProductInfo.DisplayVersion + "\r\nNew version: " + manifest.Version, UiTheme.Muted);
            versions.Location = new Point(26, 56);
            Controls.Add(versions);

            // Mandatory changes only the wording and the colour; Later still closes the dialog
            // either way.
            Label mandatory = UiTheme.CreateLabel(manifest.Mandatory ? "This update is mandatory." : "This update is optional.", manifest.Mandatory ? UiTheme.Warning : UiTheme.Muted);
            mandatory.Location = new Point(26, 100);
            Controls.Add(mandatory);

            TextBox notes = UiTheme.CreateTextBox();
            notes.Multiline = true;
            notes.ReadOnly = true;
            notes.ScrollBars = ScrollBars.Vertical;
            // Blank or whitespace-only notes are replaced, so the box is never empty.
            notes.Text = String.IsNullOrWhiteSpace(manifest.ReleaseNotes) ? "No release notes." : manifest.ReleaseNotes;
            notes.Location = new Point(26, 128);
            notes.Size = new Size(408, 130);
            Controls.Add(notes);

            Button install = UiTheme.CreateButton("Install update", primary: true);
            install.Location = new Point(304, 274);
            install.Size = new Size(130, 38);
            // Closing a modal form through Close leaves DialogResult as Cancel, so UpdateRequested
            // is the only sign of the user's choice.
            install.Click += (s, e) => { UpdateRequested = true; Close(); };
            Controls.Add(install);

            Button later = UiTheme.CreateButton("Later");
            later.Location = new Point(184, 274);
            later.Size = new Size(110, 38);
            later.DialogResult = DialogResult.Cancel;
            Controls.Add(later);
            CancelButton = later;
        }
    }

    /// <summary>
    /// Shows the download's progress and what the update is doing.
    /// </summary>
    internal sealed class UpdateProgressForm : Form
    {
        private readonly ProgressBar _progress;
        private readonly Label _status;

        public UpdateProgressForm()
        {
            Text = "teltaVik VPN Helper - Updating";
            ClientSize = new Size(420, 120);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            UiTheme.ApplyForm(this);

            _status = UiTheme.CreateLabel("Downloading update...");
            _status.Location = new Point(24, 22);
            Controls.Add(_status);

            _progress = new ProgressBar { Location = new Point(24, 60), Size = new Size(372, 20), Minimum = 0, Maximum = 100 };
            Controls.Add(_progress);
        }

        public void SetProgress(int percent)
        {
            // ProgressBar.Value throws outside Minimum and Maximum, so input is clamped first: 120
            // shows as 100 and -5 as 0.
            _progress.Value = Math.Max(0, Math.Min(100, percent));
        }

        public void SetStatus(string text)
        {
            _status.Text = text;
            // Refresh repaints the label at once, so the new text appears even while the UI thread
            // stays busy before returning to the message loop.
            _status.Refresh();
        }
    }
}
