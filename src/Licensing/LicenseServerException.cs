/*
 * Carries a server error code with the message and classifies the failure. A rejection counts as
 * definitive only when its code is one of five listed codes.
 */
using System;

namespace VeltaNex.Licensing
{
    internal sealed class LicenseServerException : Exception
    {
        public string Code { get; private set; }
        public bool IsRejection { get; private set; }
        public bool IsDefinitiveRejection { get; private set; }

        public LicenseServerException(string message, string code, bool isRejection, Exception inner = null)
            : base(message, inner)
        {
            Code = code;
            IsRejection = isRejection;
            // Both conditions are needed, so a non-rejection with code LICENSE_EXPIRED still
            // reports false.
            IsDefinitiveRejection = isRejection && IsDefinitiveCode(code);
        }

        private static bool IsDefinitiveCode(string code)
        {
            // Case and surrounding spaces are ignored, so " license_expired " matches. A null code
            // becomes empty and never matches.
            string normalized = (code ?? String.Empty).Trim().ToUpperInvariant();
            if (normalized == "LICENSE_DISABLED" ||
                normalized == "LICENSE_EXPIRED" ||
                normalized == "LICENSE_NOT_FOUND" ||
                normalized == "DEVICE_DEACTIVATED" ||
                normalized == "INVALID_TOKEN")
            {
                return true;
            }

            return false;
        }
    }
}
