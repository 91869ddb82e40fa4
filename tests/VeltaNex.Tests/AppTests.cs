/*
 * UI tests for startup, the dashboard, the tray menu and the 2FA prompt. They drive the real
 * objects and read or set private members by name. They force OpenVpnManager's _state instead of
 * running OpenVPN, so each VPN state is checked without a tunnel. Tests that create a
 * TrayApplicationContext end by clicking its Exit item.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VeltaNex.Core;
using VeltaNex.Forms;
using VeltaNex.TwoFactor;
using VeltaNex.Vpn;
using Xunit;

namespace VeltaNex.Tests
{
    public class AppTests : TestBase
    {
        private static void RunMain()
        {
            // Invokes the non-public static Program.Main with an empty argument array, so the real
            // startup path runs.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        }

        [Fact]
        public void StartShowsTheDashboardWithTheSavedProfile()
        {
            SaveCompleteSetup();
            Ui.Run(() =>
            {
                string profile = null;
                // The timer is started before RunMain and polls every 100 ms while startup runs.
                // It reads the dashboard once a visible MainForm exists, then exits the app, after
                // which RunMain returns and the assertion runs.
                Timer timer = new Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    MainForm main = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Visible && !f.InvokeRequired);
                    if (main == null) return;
                    timer.Stop();
                    profile = Field<Label>(main, "_profileValue").Text;
                    // The tray context is reached as the target of the dashboard's state delegate.
                    // This relies on _getState being bound to an instance method of
                    // TrayApplicationContext.
                    TrayApplicationContext context = (TrayApplicationContext)Field<Func<VpnState>>(main, "_getState").Target;
                    Field<ToolStripMenuItem>(context, "_exitItem").PerformClick();
                };
                timer.Start();
                RunMain();
                Assert.Equal("client.ovpn", profile);
            });
        }

        [Fact]
        public void StartWithoutConfigOpensSetupAndEndsOnCancel()
        {
            Ui.Run(() =>
            {
                string title = null;
                // The dialog hook records the setup window's title and cancels it. Afterwards no
                // config is saved, and constructing a tray context with true and no config throws
                // InvalidOperationException.
                using (new Dialogs(form => { title = form.Text; form.CancelButton.PerformClick(); }))
                {
                    RunMain();
                }
                Assert.Equal("teltaVik VPN Helper - Initial Setup", title);
                Assert.Null(ConfigStore.Load());
                Assert.Throws<InvalidOperationException>(() => new TrayApplicationContext(true, null));
            });
        }

        [Fact]
        public void DashboardFollowsStateAndShowsOrMasksTheCode()
        {
            AppConfig config = SaveCompleteSetup();
            Ui.Run(() =>
            {
                TrayApplicationContext context = new TrayApplicationContext(false, null);
                MainForm main = Field<MainForm>(context, "_mainForm");
                OpenVpnManager vpn = Field<OpenVpnManager>(context, "_vpn");
                Assert.False(main.Visible);
                Assert.Equal("Connect", Field<Button>(main, "_primaryButton").Text);
                Assert.Equal("License required", Field<Label>(main, "_licenseBadge").Text);

                // Setting _state directly and then calling RefreshNow shows how the dashboard
                // renders each state. Connecting offers Cancel; Connected offers Disconnect,
                // enables the PSM button and disables Settings.
                SetField(vpn, "_state", VpnState.Connecting);
                main.RefreshNow();
                Assert.Equal("Connecting", Field<Label>(main, "_statusText").Text);
                Assert.Equal("Cancel", Field<Button>(main, "_primaryButton").Text);
                SetField(vpn, "_state", VpnState.Connected);
                main.RefreshNow();
                Assert.Equal("Disconnect", Field<Button>(main, "_primaryButton").Text);
                Assert.True(Field<Button>(main, "_psmButton").Enabled);
                Assert.False(Field<Button>(main, "_settingsButton").Enabled);

                main.ShowDashboard();
                string code = Field<Label>(main, "_totpCode").Text;
                // The shown code is six digits split three and three. The copy button puts
                // TotpService's current code on the clipboard and reports Copied.
                Assert.Matches("^[0-9]{3} [0-9]{3}$", code);
                Field<Button>(main, "_copyCode").PerformClick();
                Assert.Equal("Copied", Field<Label>(main, "_copyFeedback").Text);
                Assert.Equal(TotpService.GetCurrentCode(config).Code, Clipboard.GetText());

                // Changing the option on the context's live config masks the code on the next
                // refresh.
                Field<AppConfig>(context, "_config").ShowTotpInMainWindow = false;
                main.RefreshNow();
                Assert.Equal("••• •••", Field<Label>(main, "_totpCode").Text);

                // Closing the dashboard only hides it; the form is not disposed.
                main.Close();
                Assert.False(main.Visible);
                Assert.False(main.IsDisposed);
                // The state is set back to Disconnected before Exit, as in the other tests that
                // force it.
                SetField(vpn, "_state", VpnState.Disconnected);
                Field<ToolStripMenuItem>(context, "_exitItem").PerformClick();
            });
        }

        [Fact]
        public void TrayMenuFollowsStateCopiesTheCodeAndOpensPsm()
        {
            AppConfig config = SaveCompleteSetup();
            Ui.Run(() =>
            {
                TrayApplicationContext context = new TrayApplicationContext(false, null);
                OpenVpnManager vpn = Field<OpenVpnManager>(context, "_vpn");
                // The tray labels are checked after pumping, and later changes are awaited with
                // PumpUntil rather than read at once.
                Ui.Pump(200);
                Assert.Equal("Status: Disconnected", Field<ToolStripLabel>(context, "_statusItem").Text);
                Assert.True(Field<ToolStripMenuItem>(context, "_connectItem").Enabled);
                Assert.False(Field<ToolStripMenuItem>(context, "_disconnectItem").Enabled);
                Assert.True(Field<ToolStripControlHost>(context, "_totpHost").Available);

                // AuthenticationFailed leaves Settings enabled. Connected disables Connect,
                // enables Disconnect and PSM, and disables Settings.
                SetField(vpn, "_state", VpnState.AuthenticationFailed);
                Ui.PumpUntil(() => Field<ToolStripLabel>(context, "_statusItem").Text == "Status: Authentication failed");
                Assert.True(Field<ToolStripMenuItem>(context, "_settingsItem").Enabled);
                SetField(vpn, "_state", VpnState.Connected);
                Ui.PumpUntil(() => Field<ToolStripLabel>(context, "_statusItem").Text == "Status: Connected");
                Assert.False(Field<ToolStripMenuItem>(context, "_connectItem").Enabled);
                Assert.True(Field<ToolStripMenuItem>(context, "_disconnectItem").Enabled);
                Assert.True(Field<ToolStripMenuItem>(context, "_psmItem").Enabled);
                Assert.False(Field<ToolStripMenuItem>(context, "_settingsItem").Enabled);

                using (Dialogs dialogs = new Dialogs())
                {
                    // OpenSettings is private and is called by reflection. While connected it
                    // produces only the refusal message.
                    context.GetType().GetMethod("OpenSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(context, null);
                    Assert.Equal(new[] { "Disconnect the VPN before changing connection settings." }, dialogs.Messages);
                }

                Clipboard.Clear();
                Field<ToolStripMenuItem>(context, "_copyTotpItem").PerformClick();
                Assert.Equal(TotpService.GetCurrentCode(config).Code, Clipboard.GetText());

                Field<ToolStripMenuItem>(context, "_psmItem").PerformClick();
                // The PSM click is verified by the link it opens appearing in Opened().
                Ui.PumpUntil(() => Opened().Contains("https://psm.example"));
                SetField(vpn, "_state", VpnState.Disconnected);
                Field<ToolStripMenuItem>(context, "_exitItem").PerformClick();
            });
        }

        [Fact]
        public void ExitDisposesTheTrayAndTheDashboard()
        {
            SaveCompleteSetup();
            Ui.Run(() =>
            {
                TrayApplicationContext context = new TrayApplicationContext(true, null);
                MainForm main = Field<MainForm>(context, "_mainForm");
                Field<ToolStripMenuItem>(context, "_exitItem").PerformClick();
                // The test waits until the dashboard is disposed, then checks that the tray icon
                // is hidden.
                Ui.PumpUntil(() => main.IsDisposed);
                Assert.False(Field<NotifyIcon>(context, "_notifyIcon").Visible);
            });
        }

        [Fact]
        public void ContactDeveloperShowsTheVersionAndOpensTheMailLink()
        {
            SaveCompleteSetup();
            Ui.Run(() =>
            {
                TrayApplicationContext context = new TrayApplicationContext(false, null);
                string texts = null;
                using (new Dialogs(form =>
                {
                    texts = string.Join("|", form.Controls.Cast<Control>().Select(c => c.Text));
                    LinkLabel link = form.Controls.OfType<LinkLabel>().Single();
                    // LinkLabel raises its link event through the protected OnLinkClicked, so the
                    // test calls it by reflection with the first link.
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                    form.Close();
                }))
                {
                    Field<ToolStripMenuItem>(context, "_developerItem").PerformClick();
                }
                Assert.Contains("Version " + ProductInfo.DisplayVersion, texts);
                // A mail link ending in .example must have been opened.
                Ui.PumpUntil(() => Opened().Any(l => l.StartsWith("mailto:") && l.EndsWith(".example")));
                Field<ToolStripMenuItem>(context, "_exitItem").PerformClick();
            });
        }

        [Fact]
        public void TwoFactorFormRefusesAnEmptyCode()
        {
            Ui.Run(() =>
            {
                bool openAfterEmptyCode = false;
                // The first OK with an empty box must leave the dialog open and show one message.
                // The second, with "123 456", closes it with OK, and the stored code has the space
                // removed.
                using (TwoFactorForm prompt = new TwoFactorForm())
                using (Dialogs dialogs = new Dialogs(form =>
                {
                    Button ok = (Button)form.AcceptButton;
                    ok.PerformClick();
                    openAfterEmptyCode = form.Visible;
                    form.Controls.OfType<TextBox>().Single().Text = "123 456";
                    ok.PerformClick();
                }))
                {
                    Assert.Equal(DialogResult.OK, prompt.ShowDialog());
                    Assert.True(openAfterEmptyCode);
                    Assert.Equal("123456", prompt.TwoFactorCode);
                    Assert.Equal(new[] { "Enter the 2FA code." }, dialogs.Messages);
                }
            });
        }
    }
}
