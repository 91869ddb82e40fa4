/*
 * Reads the stored authenticator secret and produces the current code using the digit, period and
 * algorithm settings from the configuration.
 */
using System;
using VeltaNex.Core;
using VeltaNex.Security;

namespace VeltaNex.TwoFactor
{
    internal static class TotpService
    {
        public static bool IsConfigured(AppConfig config)
        {
            // Needs both a config object and a secret that decrypts.
            return config != null && TotpSecretStore.CanReadSecret();
        }

        public static TotpCode GetCurrentCode(AppConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            string secret = TotpSecretStore.ReadSecret();
            try
            {
                // Non-positive digit or period values and a blank algorithm default to 6, 30 and
                // SHA1. Errors from ReadSecret propagate to the caller.
                return TotpGenerator.Generate(
                    secret,
                    config.TotpDigits > 0 ? config.TotpDigits : 6,
                    config.TotpPeriod > 0 ? config.TotpPeriod : 30,
                    String.IsNullOrWhiteSpace(config.TotpAlgorithm) ? "SHA1" : config.TotpAlgorithm);
            }
            finally
            {
                secret = null;
            }
        }
    }
}
