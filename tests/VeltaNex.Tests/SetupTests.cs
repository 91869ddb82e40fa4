/*
 * Drives the setup window and the profile importer end to end. The tests set SetupForm's private
 * fields by reflection and press its buttons. A Dialogs handler answers each file dialog the form
 * opens by typing a path into the dialog and pressing Open. The first test then reads back what
 * Save stored through ConfigStore, CredentialStore and the startup registry entry. The refusal
 * test checks the order of the messages and that nothing was stored. Each test that turns the
 * startup entry on turns it off again, because that entry lives outside the data folder TestBase
 * wipes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using VeltaNex.Core;
using VeltaNex.Forms;
using VeltaNex.Security;
using VeltaNex.Vpn;
using Xunit;

namespace VeltaNex.Tests
{
    public class SetupTests : TestBase
    {
        /// <summary>
        /// A profile folder as a user gets it: the .ovpn and the ca file it names.
        /// </summary>
        private static string WriteProfile(params string[] lines)
        {
            // Each call gets its own folder under Scratch, named with a GUID in N format (32 hex
            // digits, no dashes), so two profiles never share a ca.crt.
            string folder = Path.Combine(Scratch, "source " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The ca.crt written beside the profile is the file a "ca ca.crt" line points at when
            // the importer copies referenced files.
            File.WriteAllText(Path.Combine(folder, "ca.crt"), "ca");
            string profile = Path.Combine(folder, "office.ovpn");
            File.WriteAllLines(profile, lines);
            return profile;
        }

        /// <summary>
        /// Answers the next file dialog the way a user types a path and presses Open.
        /// </summary>
        internal static void ChooseFile(Form dialog, string path)
        {
            // Picks the file-name box: a control whose type is exactly ComboBox (not a subclass)
            // and whose style lets text be typed. Combos with DropDownList style are skipped.
            // First throws if no such box exists.
            ComboBox name = Descendants(dialog).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList);
            name.Text = path;
            // Ampersands mark mnemonic keys in captions, so they are stripped and "&Open" also
            // matches.
            Descendants(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
        }

        /// <summary>
        /// Pre-order depth-first walk: each control is yielded before its own children, so buttons
        /// and boxes nested in panels are found too.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control control)
        {
            foreach (Control child in control.Controls)
            {
                yield return child;
                foreach (Control grandChild in Descendants(child)) yield return grandChild;
            }
        }

        [Fact]
        public void SetupSavesTheAccountProfileAndOpenVpn()
        {
            // The profile has a remote, a relative ca file and auth-user-pass. Its ca line is
            // later checked to come back quoted.
            string profile = WriteProfile("client", "remote localhost 1194", "ca ca.crt", "auth-user-pass");
            Ui.Run(() =>
            {
                List<string> steps = new List<string>();
                // Answers for the file dialogs in the order they open: the profile first, then the
                // OpenVPN executable. Dequeue throws if a third file dialog appears.
                Queue<string> files = new Queue<string>(new[] { profile, "/usr/sbin/openvpn" });
                // The form exists before the Dialogs handler is built, so the handler can tell it
                // apart from the file dialogs by reference.
                SetupForm setup = new SetupForm(null, firstRun: true);
                using (Dialogs dialogs = new Dialogs(form =>
                {
                    // Any other modal form is a file dialog opened by a Browse button. Its title
                    // is recorded for the order check after the form closes.
                    if (form != setup)
                    {
                        steps.Add(form.Text);
                        ChooseFile(form, files.Dequeue());
                        return;
                    }
                    Field<TextBox>(setup, "_username").Text = "testuser";
                    Field<TextBox>(setup, "_pin").Text = "4711";
                    Field<CheckBox>(setup, "_startWithWindows").Checked = true;
                    // This click should pass its URL to the recording opener, which is checked
                    // once the dialog has closed.
                    Descendants(setup).OfType<Button>().Single(b => b.Text == "Official OpenVPN download page").PerformClick();
                    // The Browse buttons are collected first and then clicked in tree order. Each
                    // click opens a file dialog that the branch above answers from the queue.
                    foreach (Button browse in Descendants(setup).OfType<Button>().Where(b => b.Text == "Browse...").ToList()) browse.PerformClick();
                    Field<Button>(setup, "_saveButton").PerformClick();
                }))
                {
                    // ShowDialog blocks here in a nested message loop. During that loop the
                    // Dialogs timer hands the setup form and each file dialog to the handler once.
                    Assert.Equal(DialogResult.OK, setup.ShowDialog());
                    // No message box appeared, which shows that Save accepted every field.
                    Assert.Empty(dialogs.Messages);
                }
                Assert.Equal(new[] { "Select OpenVPN profile", "Select openvpn.exe" }, steps);
                // This label is filled by probing the chosen executable, so the probe must report
                // a 2.x version.
                Assert.StartsWith("Detected: OpenVPN 2.", Field<Label>(setup, "_openVpnVersion").Text);
                // The opener runs as a separate process and appends to its record file later, so
                // the test pumps messages until the URL shows up.
                Ui.PumpUntil(() => Opened().Contains("https://openvpn.net/community/"));
            });

            AppConfig config = ConfigStore.Load();
            Assert.True(config.IsComplete());
            Assert.Equal("testuser", config.Username);
            Assert.Equal("4711", CredentialStore.ReadPin());
            Assert.Equal(TwoFactorMode.Manual, config.TwoFactorMode);
            // The saved path is the imported copy under the profiles folder, not the source
            // profile.
            Assert.StartsWith(AppPaths.ProfilesDirectory, config.ProfilePath);
            Assert.Contains("ca \"ca.crt\"", File.ReadAllLines(config.ProfilePath));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(config.ProfilePath), "ca.crt")));
            Assert.True(StartupManager.IsEnabled());
            // The startup entry sits in the user's registry, which the TestBase constructor does
            // not clear, so it is switched off here.
            StartupManager.SetEnabled(false);
        }

        [Fact]
        public void SaveRefusesEachMissingFieldWithItsMessage()
        {
            // Each press of Save comes with one more field filled in than the press before, so
            // each press raises the next refusal in turn. Dialogs records each message box and
            // dismisses it.
            Ui.Run(() =>
            {
                using (SetupForm setup = new SetupForm(null, firstRun: true))
                using (Dialogs dialogs = new Dialogs())
                {
                    // Show rather than ShowDialog, so the clicks run directly on this thread. Each
                    // refusal box blocks in its own loop until the timer answers it.
                    setup.Show();
                    Button save = Field<Button>(setup, "_saveButton");
                    save.PerformClick();
                    Field<TextBox>(setup, "_username").Text = "testuser";
                    save.PerformClick();
                    Field<TextBox>(setup, "_pin").Text = "4711";
                    // Automatic 2FA with no QR code imported gives the third refusal. Switching
                    // back to manual moves the check on to the executable.
                    Field<RadioButton>(setup, "_automaticTwoFactor").Checked = true;
                    save.PerformClick();
                    Field<RadioButton>(setup, "_manualTwoFactor").Checked = true;
                    save.PerformClick();
                    // With a valid executable but no profile, only the profile refusal is left.
                    Field<TextBox>(setup, "_openVpn").Text = "/usr/sbin/openvpn";
                    save.PerformClick();
                    Assert.Equal(new[]
                    {
                        "Enter the VPN username.",
                        "Enter the VPN PIN.",
                        "Automatic 2FA requires an authenticator QR code. Import the QR code or select manual 2FA mode.",
                        "Select a valid OpenVPN Community openvpn.exe file.",
                        "Select a valid .ovpn profile."
                    }, dialogs.Messages);
                }
            });
            // After all five refusals there is no saved config and no PIN.
            Assert.Null(ConfigStore.Load());
            Assert.False(CredentialStore.HasPin());
        }

        [Fact]
        public void ImporterCopiesAndRewritesReferencedFiles()
        {
            // The key sits in another folder, whose name contains a space, and the profile refers
            // to it by an absolute path in quotes.
            string keyFolder = Path.Combine(Scratch, "keys elsewhere");
            Directory.CreateDirectory(keyFolder);
            string key = Path.Combine(keyFolder, "client.key");
            File.WriteAllText(key, "key");
            string profile = WriteProfile("client", "ca ca.crt", "key \"" + key + "\"", "tls-auth ca.crt 1", "<cert>", "inline", "</cert>");

            string imported = ProfileImporter.Import(profile).ImportedProfilePath;

            string[] lines = File.ReadAllLines(imported);
            // Each file reference comes back quoted and reduced to a bare file name. Extra
            // arguments, such as the 1 after tls-auth, are kept. Lines inside the <cert> block
            // stay untouched.
            Assert.Equal(new[] { "client", "ca \"ca.crt\"", "key \"client.key\"", "tls-auth \"ca.crt\" 1", "<cert>", "inline", "</cert>" }, lines);
            // The key file is copied, with its content, next to the imported profile.
            Assert.Equal("key", File.ReadAllText(Path.Combine(Path.GetDirectoryName(imported), "client.key")));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(imported), "ca.crt")));

            // A reference to a file that does not exist makes Import throw FileNotFoundException,
            // and the message names that file.
            string broken = WriteProfile("client", "cert missing.crt");
            FileNotFoundException refused = Assert.Throws<FileNotFoundException>(() => ProfileImporter.Import(broken));
            Assert.Contains("missing.crt", refused.Message);
        }

        [Fact]
        public void StartupEntryStartsTheProgramInTheTray()
        {
            StartupManager.SetEnabled(true);
            // Reads the per-user Run key directly, to compare the exact command line that was
            // written.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                string command = (string)run.GetValue("teltaVik VPN Helper");
                // The expected value is the quoted executable path, a space, and StartupArgument.
                Assert.Equal("\"" + Application.ExecutablePath + "\" " + StartupManager.StartupArgument, command);
            }
            Assert.True(StartupManager.IsEnabled());
            StartupManager.SetEnabled(false);
            Assert.False(StartupManager.IsEnabled());
        }
    }
}
