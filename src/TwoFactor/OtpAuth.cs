using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using ZXing;
using ZXing.Common;
using FormatException = System.FormatException;

namespace VeltaNex.TwoFactor
{
    /// <summary>
    /// Result of parsing. The default digits and period match the only values the parser accepts.
    /// </summary>
    internal sealed class TotpProfile
    {
        public string Secret { get; set; }
        public string Issuer { get; set; }
        public string Account { get; set; }
        public int Digits { get; set; } = 6;
        public int Period { get; set; } = 30;
        public string Algorithm { get; set; } = "SHA1";
    }

    internal static class OtpAuthParser
    {
        public static TotpProfile Parse(string uriText)
        {
            if (String.IsNullOrWhiteSpace(uriText))
            {
                throw new FormatException("The QR code is empty.");
            }

            Uri uri;
            if (!Uri.TryCreate(uriText.Trim(), UriKind.Absolute, out uri))
            {
                throw new FormatException("The QR code does not contain a valid authenticator URI.");
            }

            if (!String.Equals(uri.Scheme, "otpauth", StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(uri.Host, "totp", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException("The QR code is not a TOTP authenticator QR code.");
            }

            Dictionary<string, string> query = ParseQuery(uri.Query);
            string secret;
            if (!query.TryGetValue("secret", out secret) || String.IsNullOrWhiteSpace(secret))
            {
                throw new FormatException("The authenticator QR code does not contain a secret.");
            }

            // Validate at import time so the helper stores only a secret it can use later.
            Base32.Decode(secret);

            // The label is the path after the leading slash, percent-decoded, so "/Svc%3Auser1"
            // becomes "Svc:user1".
            string path = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            string labelIssuer = null;
            string account = path;
            // The label is split at the first colon only: "Svc:user1" gives issuer "Svc" and
            // account "user1". Without a colon the whole label is the account and the label issuer
            // stays null.
            int colon = path.IndexOf(':');
            if (colon >= 0)
            {
                labelIssuer = path.Substring(0, colon).Trim();
                account = path.Substring(colon + 1).Trim();
            }

            string issuer;
            // An issuer query parameter overrides the label prefix. A blank parameter falls back
            // to the label prefix.
            if (!query.TryGetValue("issuer", out issuer) || String.IsNullOrWhiteSpace(issuer))
            {
                issuer = labelIssuer;
            }

            // A missing or non-numeric digits or period value falls back to 6 or 30, which then
            // passes the checks below.
            int digits = ParseInt(query, "digits", 6);
            int period = ParseInt(query, "period", 30);
            string algorithm;
            if (!query.TryGetValue("algorithm", out algorithm) || String.IsNullOrWhiteSpace(algorithm))
            {
                algorithm = "SHA1";
            }

            // Dashes are removed and case is folded, so "sha-256" becomes "SHA256".
            algorithm = algorithm.Replace("-", String.Empty).ToUpperInvariant();
            if (algorithm != "SHA1" && algorithm != "SHA256" && algorithm != "SHA512")
            {
                throw new FormatException("Unsupported TOTP algorithm: " + algorithm);
            }

            // TotpGenerator accepts 1–9 digits and any positive period, but the parser narrows
            // this to 6 digits and 30 seconds.
            if (digits != 6)
            {
                throw new FormatException("This VPN helper expects a 6-digit TOTP code.");
            }

            if (period != 30)
            {
                throw new FormatException("This VPN helper expects a TOTP code that changes every 30 seconds.");
            }

            // The stored secret is trimmed, stripped of spaces and upper-cased. Padding and dashes
            // remain, and Base32.Decode skips them later. A null issuer or account becomes an
            // empty string.
            return new TotpProfile
            {
                Secret = secret.Trim().Replace(" ", String.Empty).ToUpperInvariant(),
                Issuer = issuer ?? String.Empty,
                Account = account ?? String.Empty,
                Digits = digits,
                Period = period,
                Algorithm = algorithm
            };
        }

        /// <summary>
        /// Splits a query string into a map with case-insensitive keys. Each pair splits at its
        /// first '=', and '+' becomes a space before percent-decoding. A key without '=' maps to an
        /// empty value, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string queryText)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string text = (queryText ?? String.Empty).TrimStart('?');
            if (text.Length == 0)
            {
                return values;
            }

            // Skips the empty segments that "&&" or a trailing "&" produce.
            string[] pairs = text.Split('&');
            foreach (string pair in pairs)
            {
                if (String.IsNullOrWhiteSpace(pair))
                {
                    continue;
                }

                string[] parts = pair.Split(new char[] { '=' }, 2);
                string key = Uri.UnescapeDataString(parts[0].Replace('+', ' '));
                string value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : String.Empty;
                values[key] = value;
            }

            return values;
        }

        /// <summary>
        /// Returns the fallback when the key is absent or its value isn't an integer, so
        /// "digits=abc" gives 6.
        /// </summary>
        private static int ParseInt(Dictionary<string, string> query, string key, int fallback)
        {
            string value;
            int parsed;
            if (query.TryGetValue(key, out value) && Int32.TryParse(value, out parsed))
            {
                return parsed;
            }

            return fallback;
        }
    }

    internal static class QrCodeImporter
    {
        public static TotpProfile Import(string imagePath)
        {
            if (String.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                throw new FileNotFoundException("Select a valid QR-code image.", imagePath);
            }

            FileInfo info = new FileInfo(imagePath);
            // The limit is 20 * 1024 * 1024 = 20,971,520 bytes. Larger files are refused before
            // any image is loaded.
            if (info.Length > 20 * 1024 * 1024)
            {
                throw new InvalidOperationException("The QR-code image is too large. Use an image smaller than 20 MB.");
            }

            // Decoding runs on a second Bitmap made from the loaded one, and both are disposed
            // before the method returns.
            using (Bitmap original = new Bitmap(imagePath))
            using (Bitmap safeCopy = new Bitmap(original))
            {
                BarcodeReader reader = new BarcodeReader();
                reader.AutoRotate = true;
                // The reader tries rotations, inverted colours and a slower, more thorough search,
                // and it looks for QR codes only.
                reader.Options = new DecodingOptions
                {
                    TryHarder = true,
                    TryInverted = true,
                    PossibleFormats = new BarcodeFormat[] { BarcodeFormat.QR_CODE }
                };

                Result result = reader.Decode(safeCopy);
                if (result == null || String.IsNullOrWhiteSpace(result.Text))
                {
                    throw new InvalidOperationException("No readable QR code was found in that image. Try a clearer screenshot or export of the authenticator QR code.");
                }

                // A bad URI surfaces as a FormatException from the parser, which callers can tell
                // apart from the InvalidOperationException for an unreadable image.
                return OtpAuthParser.Parse(result.Text);
            }
        }
    }

    internal sealed class TotpCode
    {
        public string Code { get; set; }
        public int SecondsRemaining { get; set; }
    }

    internal static class TotpGenerator
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Digits must be 1–9 so that the divisor 10^digits fits in an int. The period must be
        /// positive.
        /// </summary>
        public static TotpCode Generate(string base32Secret, int digits, int period, string algorithm)
        {
            if (digits <= 0 || digits > 9)
            {
                throw new ArgumentOutOfRangeException("digits");
            }

            if (period <= 0)
            {
                throw new ArgumentOutOfRangeException("period");
            }

            byte[] secret = Base32.Decode(base32Secret);
            try
            {
                // Counts whole seconds since the Unix epoch. For example, 1000 s with period 30
                // gives step 33 and 30 − 10 = 20 seconds remaining. At an exact boundary the
                // remainder is 0, so the full period is reported, keeping the value in 1..period.
                long unixSeconds = (long)(DateTime.UtcNow - UnixEpoch).TotalSeconds;
                long timeStep = unixSeconds / period;
                int secondsRemaining = period - (int)(unixSeconds % period);
                if (secondsRemaining <= 0)
                {
                    secondsRemaining = period;
                }

                // Writes the step as 8 bytes, most significant first, to form the HMAC input.
                byte[] counter = new byte[8];
                for (int i = 7; i >= 0; i--)
                {
                    counter[i] = (byte)(timeStep & 0xFF);
                    timeStep >>= 8;
                }

                byte[] hash;
                using (System.Security.Cryptography.HMAC hmac = CreateHmac(algorithm, secret))
                {
                    hash = hmac.ComputeHash(counter);
                }

                // The low 4 bits of the last hash byte pick an offset of 0–15, and the four bytes
                // there form the number. The 0x7F mask clears the top bit so the value is
                // non-negative.
                int offset = hash[hash.Length - 1] & 0x0F;
                int binary = ((hash[offset] & 0x7F) << 24) |
                             ((hash[offset + 1] & 0xFF) << 16) |
                             ((hash[offset + 2] & 0xFF) << 8) |
                             (hash[offset + 3] & 0xFF);

                int divisor = 1;
                for (int i = 0; i < digits; i++)
                {
                    divisor *= 10;
                }

                // Takes the remainder modulo 10^digits, padded with zeros, so 4213 with 6 digits
                // gives "004213".
                string code = (binary % divisor).ToString(new String('0', digits));
                Array.Clear(hash, 0, hash.Length);
                return new TotpCode { Code = code, SecondsRemaining = secondsRemaining };
            }
            finally
            {
                Array.Clear(secret, 0, secret.Length);
            }
        }

        /// <summary>
        /// Dashes and case are ignored as in the parser, and a null or unknown name falls back to
        /// HMAC-SHA1.
        /// </summary>
        private static System.Security.Cryptography.HMAC CreateHmac(string algorithm, byte[] key)
        {
            string name = (algorithm ?? "SHA1").Replace("-", String.Empty).ToUpperInvariant();
            switch (name)
            {
                case "SHA256":
                    return new System.Security.Cryptography.HMACSHA256(key);
                case "SHA512":
                    return new System.Security.Cryptography.HMACSHA512(key);
                default:
                    return new System.Security.Cryptography.HMACSHA1(key);
            }
        }

        /// <summary>
        /// Groups a 6-character code as "123 456". Anything else, including an 8-digit code, is
        /// returned unchanged, and null becomes empty.
        /// </summary>
        public static string FormatCode(string code)
        {
            if (String.IsNullOrWhiteSpace(code) || code.Length != 6)
            {
                return code ?? String.Empty;
            }

            return code.Substring(0, 3) + " " + code.Substring(3, 3);
        }
    }
}
