/*
 * Tests license activation, local status checks, refresh rejection and which server error codes
 * count as definitive. The UI test and the direct calls expect every activation attempt shown here
 * to be refused.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using VeltaNex.Core;
using VeltaNex.Forms;
using VeltaNex.Licensing;
using VeltaNex.Security;
using Xunit;

namespace VeltaNex.Tests
{
    public class LicenseTests : TestBase
    {
        [Fact]
        public void ActivationIsRefusedAndTheDashboardAsksForALicense()
        {
            SaveCompleteSetup();
            Ui.Run(() =>
            {
                using (LicenseForm license = new LicenseForm())
                using (Dialogs dialogs = new Dialogs())
                {
                    license.Show();
                    Button activate = license.Controls.OfType<Button>().First(b => b.Text == "Activate");
                    // The first click with an empty key is refused locally. The second sends a key
                    // and its refusal arrives later, hence the wait for two messages.
                    activate.PerformClick();
                    license.Controls.OfType<TextBox>().Single().Text = "ABCD-EFGH-IJKL";
                    activate.PerformClick();
                    Ui.PumpUntil(() => dialogs.Messages.Count == 2);
                    Assert.Equal(new[] { "Enter the license key.", "No licence matches this request." }, dialogs.Messages);
                    // The second label on the form holds the activation status. A refused
                    // activation neither deactivates nor revokes anything and leaves no local
                    // license.
                    Assert.Equal("No license is activated on this device", license.Controls.OfType<Label>().ElementAt(1).Text);
                    Assert.False(license.Deactivated || license.Revoked);
                }
                Assert.Equal(LocalLicenseState.Missing, LicenseManager.GetLocalStatus().State);

                TrayApplicationContext context = new TrayApplicationContext(false, null);
                Assert.Equal("License required", Field<Label>(Field<MainForm>(context, "_mainForm"), "_licenseBadge").Text);
                Field<ToolStripMenuItem>(context, "_exitItem").PerformClick();
            });

            // Wait wraps the failure in AggregateException. Its inner LicenseServerException
            // carries the LICENSE_NOT_FOUND code and counts as a definitive rejection.
            LicenseServerException refused = Assert.Throws<AggregateException>(() => LicenseManager.ActivateAsync("ABCD").Wait()).InnerException as LicenseServerException;
            Assert.True(refused.IsDefinitiveRejection);
            Assert.Equal("LICENSE_NOT_FOUND", refused.Code);
        }

        [Fact]
        public void LocalStatusIsMissingOrInvalidWithoutAServerAnswer()
        {
            Assert.Equal(LocalLicenseState.Missing, LicenseManager.GetLocalStatus().State);
            LicenseTokenStore.SaveToken("not a token");
            Assert.Equal(LocalLicenseState.Invalid, LicenseManager.GetLocalStatus().State);
            // A well-formed token with far-future times is still Invalid because it names another
            // device, and no server is asked.
            LicenseTokenStore.SaveToken("{\"token\":\"t\",\"deviceId\":\"another device\",\"expiresAt\":\"2099-01-01T00:00:00Z\",\"refreshAt\":\"2099-01-01T00:00:00Z\",\"offlineUntil\":\"2099-01-01T00:00:00Z\"}");
            Assert.Equal(LocalLicenseState.Invalid, LicenseManager.GetLocalStatus().State);
        }

        [Fact]
        public void RejectedRefreshDeletesTheStoredLicense()
        {
            LicenseTokenStore.SaveToken("{\"token\":\"revoked\"}");
            // A definitive refusal during refresh also removes the stored token.
            AggregateException failure = Assert.Throws<AggregateException>(() => LicenseManager.RefreshAsync().Wait());
            Assert.True(((LicenseServerException)failure.InnerException).IsDefinitiveRejection);
            Assert.False(LicenseTokenStore.HasToken());
        }

        [Fact]
        public void OnlyListedCodesOfARejectionAreDefinitive()
        {
            // Codes are matched after trimming and without regard to case. A listed code counts
            // only when the third argument is true, and neither RATE_LIMITED nor a null code
            // counts.
            Assert.True(new LicenseServerException("m", " license_disabled ", true).IsDefinitiveRejection);
            Assert.True(new LicenseServerException("m", "DEVICE_DEACTIVATED", true).IsDefinitiveRejection);
            Assert.False(new LicenseServerException("m", "RATE_LIMITED", true).IsDefinitiveRejection);
            Assert.False(new LicenseServerException("m", "LICENSE_EXPIRED", false).IsDefinitiveRejection);
            Assert.False(new LicenseServerException("m", null, true).IsDefinitiveRejection);
        }
    }
}
