/*
 * Covers the authenticator path. QR images made with ZXing's BarcodeWriter are imported through
 * SetupForm or QrCodeImporter, otpauth URIs are parsed by OtpAuthParser, and Base32 text is
 * decoded. TotpGenerator's codes are compared with the oathtool command for the same Unix second.
 * The form test imports a QR code into a manual-mode setup, which turns on automatic mode. It then
 * reopens the form, removes the code, and checks that the mode falls back to manual. The parser
 * theory pairs each rejected URI with its exact FormatException message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using VeltaNex.Core;
using VeltaNex.Forms;
using VeltaNex.Security;
using VeltaNex.TwoFactor;
using Xunit;
using ZXing;
using FormatException = System.FormatException;

namespace VeltaNex.Tests
{
    public class TwoFactorTests : TestBase
    {
        /// <summary>
        /// This one Base32 secret is used in the QR codes, the parser inputs and the comparison
        /// with oathtool.
        /// </summary>
        private const string Secret = "JBFHX9CSUMMI2IFV";

        private static string WriteQr(string text)
        {
            string path = Path.Combine(Scratch, Guid.NewGuid().ToString("N") + ".png");
            // Each QR code is drawn at 300 by 300 pixels and saved as a PNG under a GUID name in
            // Scratch.
            BarcodeWriter writer = new BarcodeWriter { Format = BarcodeFormat.QR_CODE, Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 300 } };
            using (Bitmap image = writer.Write(text)) image.Save(path, ImageFormat.Png);
            return path;
        }

        [Fact]
        public void ImportedQrCodeIsShownSavedAndRemoved()
        {
            SaveCompleteSetup(mode: TwoFactorMode.Manual);
            // The saved setup starts in manual mode with no secret, so the QR import is the only
            // thing that can turn automatic 2FA on.
            TotpSecretStore.DeleteSecret();
            string qr = WriteQr("otpauth://totp/Office:anna@example.org?secret=" + Secret + "&issuer=Office");
            string status = null, code = null;
            bool automatic = false;
            Ui.Run(() =>
            {
                using (SetupForm setup = new SetupForm(ConfigStore.Load(), firstRun: false))
                using (Dialogs dialogs = new Dialogs(form =>
                {
                    // The file dialog opened by the import button gets the image path. Every other
                    // form handed over is the setup form itself.
                    if (form != setup) { SetupTests.ChooseFile(form, qr); return; }
                    Field<Button>(setup, "_importQr").PerformClick();
                    // The labels and the radio button are read while the form is still open, and
                    // they are asserted only after Save has closed it.
                    status = Field<Label>(setup, "_totpStatus").Text;
                    code = Field<Label>(setup, "_totpCurrentCode").Text;
                    automatic = Field<RadioButton>(setup, "_automaticTwoFactor").Checked;
                    Field<Button>(setup, "_saveButton").PerformClick();
                }))
                {
                    Assert.Equal(DialogResult.OK, setup.ShowDialog());
                    // Assert.Single fails if any other message box appeared during the import or
                    // the save.
                    Assert.StartsWith("Authenticator QR code imported successfully.", Assert.Single(dialogs.Messages));
                }
            });
            Assert.Equal("Authenticator: Configured - Office / anna@example.org", status);
            // The shown code is six digits split into two groups of three, the way FormatCode
            // prints six digits.
            Assert.Matches("^[0-9]{3} [0-9]{3}$", code);
            Assert.True(automatic);
            AppConfig saved = ConfigStore.Load();
            Assert.Equal(TwoFactorMode.Automatic, saved.TwoFactorMode);
            Assert.Equal("Office", saved.TotpIssuer);
            // The store keeps the secret exactly as the URI gave it.
            Assert.Equal(Secret, TotpSecretStore.ReadSecret());

            Ui.Run(() =>
            {
                using (SetupForm setup = new SetupForm(saved, firstRun: false))
                using (new Dialogs(form =>
                {
                    // Any message box raised here is answered by Dialogs rather than by this
                    // handler, so the handler only drives the setup form.
                    Field<Button>(setup, "_removeQr").PerformClick();
                    Field<Button>(setup, "_saveButton").PerformClick();
                }))
                {
                    Assert.Equal(DialogResult.OK, setup.ShowDialog());
                }
            });
            Assert.False(TotpSecretStore.HasSecret());
            Assert.Equal(TwoFactorMode.Manual, ConfigStore.Load().TwoFactorMode);
        }

        [Fact]
        public void QrImporterReadsTheUriAndRefusesImagesWithoutCode()
        {
            // The secret is given in lower case and the algorithm as sha-256. The profile returns
            // the secret in upper case and the algorithm as SHA256.
            TotpProfile profile = QrCodeImporter.Import(WriteQr("otpauth://totp/Office:anna?secret=" + Secret.ToLowerInvariant() + "&algorithm=sha-256"));
            Assert.Equal(Secret, profile.Secret);
            Assert.Equal("Office", profile.Issuer);
            Assert.Equal("anna", profile.Account);
            Assert.Equal("SHA256", profile.Algorithm);

            string blank = Path.Combine(Scratch, "blank.png");
            using (Bitmap image = new Bitmap(200, 200))
            {
                using (Graphics graphics = Graphics.FromImage(image)) graphics.Clear(Color.White);
                image.Save(blank, ImageFormat.Png);
            }
            // An image with no code at all is refused with InvalidOperationException, not the
            // FormatException used for bad URIs.
            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => QrCodeImporter.Import(blank));
            Assert.StartsWith("No readable QR code was found in that image.", refused.Message);
        }

        /// <summary>
        /// Rows in order: wrong scheme, HOTP type, no secret, a '1' outside the Base32 alphabet, 8
        /// digits, a 60-second period, and MD5.
        /// </summary>
        [Theory]
        [InlineData("https://example.org/?secret=" + Secret, "The QR code is not a TOTP authenticator QR code.")]
        [InlineData("otpauth://hotp/a?secret=" + Secret, "The QR code is not a TOTP authenticator QR code.")]
        [InlineData("otpauth://totp/a?issuer=x", "The authenticator QR code does not contain a secret.")]
        [InlineData("otpauth://totp/a?secret=AB1C", "The authenticator QR code contains an invalid Base32 secret.")]
        [InlineData("otpauth://totp/a?secret=" + Secret + "&digits=8", "This VPN helper expects a 6-digit TOTP code.")]
        [InlineData("otpauth://totp/a?secret=" + Secret + "&period=60", "This VPN helper expects a TOTP code that changes every 30 seconds.")]
        [InlineData("otpauth://totp/a?secret=" + Secret + "&algorithm=MD5", "Unsupported TOTP algorithm: MD5")]
        public void ParserRefusesWhatTheHelperCannotUse(string uri, string message)
        {
            Assert.Equal(message, Assert.Throws<FormatException>(() => OtpAuthParser.Parse(uri)).Message);
        }

        [Fact]
        public void ParserTakesTheIssuerFromTheLabel()
        {
            // %20 in the label is URL-decoded. With no issuer parameter, the part before the colon
            // becomes the issuer, and the algorithm defaults to SHA1.
            TotpProfile profile = OtpAuthParser.Parse("otpauth://totp/My%20VPN:anna?secret=" + Secret);
            Assert.Equal("My VPN", profile.Issuer);
            Assert.Equal("anna", profile.Account);
            Assert.Equal("SHA1", profile.Algorithm);
        }

        [Fact]
        public void Base32DecodesRfcValuesAndRefusesBadInput()
        {
            Assert.Equal("foobar", Encoding.ASCII.GetString(Base32.Decode("MZXW6YTBOI======")));
            // Lower case, spaces, dashes and missing padding decode to the same bytes as the
            // padded form.
            Assert.Equal("foobar", Encoding.ASCII.GetString(Base32.Decode("mzxw 6ytb-oi")));
            Assert.Throws<FormatException>(() => Base32.Decode("MZ1W"));
            // A single character carries five bits, fewer than one byte, so it is refused.
            Assert.Throws<FormatException>(() => Base32.Decode("M"));
        }

        [Fact]
        public void GeneratorMatchesOathtoolAndFormatsCodes()
        {
            long unix;
            TotpCode code;
            // Repeats until the clock reading and the generated code fall in the same 30-second
            // window. For example, if unix reads 59 and the clock has reached 60 by the check, the
            // loop runs again.
            do
            {
                unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                code = TotpGenerator.Generate(Secret, 6, 30, "SHA1");
            }
            while (unix / 30 != DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            // -b marks the secret as Base32 and -N @unix fixes the time to that exact second, so
            // oathtool computes the same window.
            Process oathtool = Process.Start(new ProcessStartInfo("oathtool", "--totp -b -N @" + unix + " " + Secret) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal(oathtool.StandardOutput.ReadToEnd().Trim(), code.Code);
            // The window ends at the next multiple of 30: at unix 95, 95 % 30 is 5, so 25 seconds
            // remain.
            Assert.Equal(30 - (int)(unix % 30), code.SecondsRemaining);
            Assert.Equal(8, TotpGenerator.Generate(Secret, 8, 30, "SHA512").Code.Length);

            // Six digits are split 3 and 3, other lengths come back unchanged, and null gives an
            // empty string.
            Assert.Equal("012 345", TotpGenerator.FormatCode("012345"));
            Assert.Equal("12345", TotpGenerator.FormatCode("12345"));
            Assert.Equal(string.Empty, TotpGenerator.FormatCode(null));
        }
    }
}
