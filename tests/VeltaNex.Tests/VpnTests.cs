/*
 * Drives OpenVpnManager directly, with a setup stored by SaveCompleteSetup. The state keeps
 * changing after ConnectAsync returns, so WaitFor polls State every 100 ms for up to 30 seconds
 * and puts the last error in its timeout message. The tests cover an automatic code, a code typed
 * into TwoFactorForm followed by a cancel and repeated reconnects, a wrong code, and a profile
 * OpenVPN rejects. Most of them also check that the auth file is gone afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VeltaNex.Core;
using VeltaNex.Forms;
using VeltaNex.TwoFactor;
using VeltaNex.Vpn;
using Xunit;

namespace VeltaNex.Tests
{
    /// <summary>
    /// Connecting starts behind the licence check, which the licence stand-in never passes, so these
    /// begin at OpenVpnManager as TrayApplicationContext creates it.
    /// </summary>
    public class VpnTests : TestBase
    {
        /// <summary>
        /// The asserts expect this file in the data folder to be gone once a connect succeeds, is
        /// cancelled or is refused.
        /// </summary>
        private static readonly string AuthFile = Path.Combine(AppPaths.DataDirectory, "auth.txt");

        private static void WaitFor(OpenVpnManager vpn, VpnState state)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (vpn.State != state)
            {
                if (watch.Elapsed.TotalSeconds > 30) throw new TimeoutException("Still " + vpn.State + ": " + vpn.LastError);
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void AutomaticCodeConnectsAndDisconnects()
        {
            AppConfig config = SaveCompleteSetup();
            using (OpenVpnManager vpn = new OpenVpnManager(config))
            {
                // When ConnectAsync returns, the attempt has only begun: the state has left
                // Disconnected, and Connected comes later.
                vpn.ConnectAsync(TotpService.GetCurrentCode(config).Code).Wait();
                Assert.NotEqual(VpnState.Disconnected, vpn.State);
                WaitFor(vpn, VpnState.Connected);
                Assert.False(File.Exists(AuthFile));
                vpn.DisconnectAsync().Wait();
                Assert.Equal(VpnState.Disconnected, vpn.State);
            }
        }

        [Fact]
        public void ManualCodeConnectsAndCancelAndReconnectWork()
        {
            SaveCompleteSetup(mode: TwoFactorMode.Manual);
            string code = null;
            Ui.Run(() =>
            {
                using (TwoFactorForm prompt = new TwoFactorForm())
                using (new Dialogs(form =>
                {
                    // Single throws unless the prompt has exactly one text box. It gets the
                    // current code from the saved secret, and the accept button submits it.
                    form.Controls.OfType<TextBox>().Single().Text = TotpService.GetCurrentCode(ConfigStore.Load()).Code;
                    ((Button)form.AcceptButton).PerformClick();
                }))
                {
                    Assert.Equal(DialogResult.OK, prompt.ShowDialog());
                    code = prompt.TwoFactorCode;
                }
            });
            using (OpenVpnManager vpn = new OpenVpnManager(ConfigStore.Load()))
            {
                vpn.ConnectAsync(code).Wait();
                // Straight after ConnectAsync the state is still Connecting, so the disconnect
                // that follows cancels an attempt in progress.
                Assert.Equal(VpnState.Connecting, vpn.State);
                vpn.DisconnectAsync().Wait();
                Assert.Equal(VpnState.Disconnected, vpn.State);
                Assert.False(File.Exists(AuthFile));

                // The same code is used for two more connects in a row, and each must reach
                // Connected.
                vpn.ConnectAsync(code).Wait();
                WaitFor(vpn, VpnState.Connected);
                vpn.DisconnectAsync().Wait();
                vpn.ConnectAsync(code).Wait();
                WaitFor(vpn, VpnState.Connected);
                vpn.DisconnectAsync().Wait();
            }
        }

        [Fact]
        public void WrongCodeEndsInAuthenticationFailed()
        {
            AppConfig config = SaveCompleteSetup();
            using (OpenVpnManager vpn = new OpenVpnManager(config))
            {
                string code = TotpService.GetCurrentCode(config).Code;
                // Rotates the code left by one and appends the next digit after the old first one,
                // with 9 wrapping to 0: 123456 becomes 234562. The result can never equal the
                // original.
                vpn.ConnectAsync(code.Substring(1) + (code[0] == '9' ? '0' : (char)(code[0] + 1))).Wait();
                WaitFor(vpn, VpnState.AuthenticationFailed);
                Assert.Equal("The VPN server refused the username, PIN or 2FA code.", vpn.LastError);
                // After a further half second the state must still be AuthenticationFailed, not
                // some other state.
                Thread.Sleep(500);
                Assert.Equal(VpnState.AuthenticationFailed, vpn.State);
                Assert.False(File.Exists(AuthFile));
            }
        }

        [Fact]
        public void BrokenSetupEndsInErrorWithOpenVpnsReason()
        {
            string folder = Path.Combine(Scratch, "broken");
            Directory.CreateDirectory(folder);
            string profile = Path.Combine(folder, "broken.ovpn");
            // The profile names a ca file that does not exist, so OpenVPN stops with an options
            // error.
            File.WriteAllLines(profile, new[] { "client", "dev tun", "remote localhost 1194", "auth-user-pass", "ca missing.crt" });
            AppConfig config = SaveCompleteSetup();
            // Only this config object points at the broken profile; the saved config is left
            // unchanged.
            config.ProfilePath = profile;
            using (OpenVpnManager vpn = new OpenVpnManager(config))
            {
                // Any code will do, since the expected error comes from the profile's options.
                vpn.ConnectAsync("000000").Wait();
                WaitFor(vpn, VpnState.Error);
                Assert.StartsWith("Options error: --ca fails with 'missing.crt'", vpn.LastError);

                // The manager holds this same config object, so the next ConnectAsync sees the
                // path to an executable that does not exist.
                config.OpenVpnExePath = Path.Combine(folder, "openvpn.exe");
                // ConnectAsync is not awaited: the InvalidOperationException is thrown by the call
                // itself, and Record.Exception catches it there.
                Exception refused = Record.Exception(() => { vpn.ConnectAsync("000000"); });
                Assert.StartsWith("OpenVPN was not found", Assert.IsType<InvalidOperationException>(refused).Message);
            }
        }
    }
}
