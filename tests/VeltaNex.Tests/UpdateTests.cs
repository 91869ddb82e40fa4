/*
 * Checks the update flow against update.json and the installer served from stubs/run/www/helper.
 * Offer runs the async check and blocks for its result. The first test downloads the installer,
 * then presses the tray menu's update item until the main form is gone and the installer's log
 * exists. The other tests rewrite the served version in place, or tamper with the manifest's hash
 * and URL, to check the up-to-date rule and the two refusals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VeltaNex.Core;
using VeltaNex.Forms;
using VeltaNex.Updates;
using Xunit;

namespace VeltaNex.Tests
{
    public class UpdateTests : TestBase
    {
        private static readonly string Served = Path.Combine(RepoRoot, "stubs", "run", "www", "helper");

        private static UpdateManifest Offer()
        {
            // Result blocks until the check ends and wraps any failure in AggregateException. A
            // null manifest means no newer version is offered.
            return UpdateManager.CheckForUpdateAsync().Result;
        }

        [Fact]
        public void TrayDownloadsVerifiesAndStartsTheInstaller()
        {
            SaveCompleteSetup();
            List<int> progress = new List<int>();
            UpdateManifest manifest = Offer();
            Assert.Equal("0.3.0", manifest.Version);
            // Every reported percentage is collected into progress, and 100 is checked at the end.
            string installer = UpdateManager.DownloadInstallerAsync(manifest, new Progress<int>(progress.Add)).Result;
            Assert.Equal(AppPaths.UpdatesDirectory, Path.GetDirectoryName(installer));

            // This log is expected in the updates folder once the installer has run, recording the
            // arguments it got.
            string log = Path.Combine(AppPaths.UpdatesDirectory, "installer-started.log");
            Ui.Run(() =>
            {
                TrayApplicationContext context = new TrayApplicationContext(true, null);
                MainForm main = Field<MainForm>(context, "_mainForm");
                // The one modal form that appears is the update prompt, and its Install update
                // button is pressed.
                using (new Dialogs(form => form.Controls.OfType<Button>().First(b => b.Text == "Install update").PerformClick()))
                {
                    Field<ToolStripMenuItem>(context, "_updateItem").PerformClick();
                    // Both must hold: the main form has been disposed and the installer has
                    // written its log.
                    Ui.PumpUntil(() => main.IsDisposed && File.Exists(log));
                }
            });
            Assert.StartsWith("started: /SP- /VERYSILENT", File.ReadAllText(log));
            Assert.Contains(100, progress);
        }

        [Fact]
        public void SameOrOlderVersionIsUpToDate()
        {
            string manifest = Path.Combine(Served, "update.json");
            string offered = File.ReadAllText(manifest);
            try
            {
                // A version equal to the running one and an older one both count as up to date.
                // The finally block restores the served file for the other tests.
                File.WriteAllText(manifest, offered.Replace("\"0.3.0\"", "\"" + ProductInfo.DisplayVersion + "\""));
                Assert.Null(Offer());
                File.WriteAllText(manifest, offered.Replace("\"0.3.0\"", "\"0.1.9\""));
                Assert.Null(Offer());
            }
            finally
            {
                File.WriteAllText(manifest, offered);
            }
        }

        [Fact]
        public void WrongHashDeletesTheDownloadAndHttpIsRefused()
        {
            UpdateManifest manifest = Offer();
            // The manifest hash is replaced, so the downloaded file fails verification.
            manifest.Sha256 = new string('0', 64);
            // Wait wraps the task's failure in AggregateException, so the message is read from
            // InnerException.
            AggregateException failure = Assert.Throws<AggregateException>(() => UpdateManager.DownloadInstallerAsync(manifest, null).Wait());
            Assert.Equal("The downloaded update failed SHA-256 verification and was deleted.", failure.InnerException.Message);
            // The rejected download was deleted, leaving the updates folder empty.
            Assert.Empty(Directory.GetFiles(AppPaths.UpdatesDirectory));

            // The same manifest with an http URL is refused with a message of its own.
            manifest.DownloadUrl = manifest.DownloadUrl.Replace("https://", "http://");
            failure = Assert.Throws<AggregateException>(() => UpdateManager.DownloadInstallerAsync(manifest, null).Wait());
            Assert.Equal("The update installer must be downloaded over HTTPS.", failure.InnerException.Message);
        }
    }
}
