/*
 * Decodes Base32 text that uses the A–Z and 2–7 alphabet into bytes. It first upper-cases the text
 * and removes padding, whitespace and dashes, and rejects any other character. Input that yields
 * no whole byte is rejected.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VeltaNex.TwoFactor
{
    internal static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static byte[] Decode(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                throw new FormatException("The authenticator secret is empty.");
            }

            StringBuilder normalized = new StringBuilder();
            string input = value.Trim().ToUpperInvariant();
            for (int i = 0; i < input.Length; i++)
            {
                char current = input[i];
                // Input was upper-cased above, so "ab-cd==" is read as "ABCD".
                if (current == '=' || Char.IsWhiteSpace(current) || current == '-')
                {
                    continue;
                }

                if (Alphabet.IndexOf(current) < 0)
                {
                    throw new FormatException("The authenticator QR code contains an invalid Base32 secret.");
                }

                normalized.Append(current);
            }

            List<byte> bytes = new List<byte>();
            int buffer = 0;
            int bitsLeft = 0;
            input = normalized.ToString();
            for (int i = 0; i < input.Length; i++)
            {
                int value5 = Alphabet.IndexOf(input[i]);
                // Each character adds 5 bits, and once 8 or more are pending the top 8 become a
                // byte. For "MY", M gives 12, then 12<<5|24 = 408 with 10 bits, which emits 408>>2
                // = 102 and keeps 2 bits. Leftover bits fewer than 8 at the end are dropped.
                buffer = (buffer << 5) | value5;
                bitsLeft += 5;

                if (bitsLeft >= 8)
                {
                    bitsLeft -= 8;
                    bytes.Add((byte)((buffer >> bitsLeft) & 0xFF));
                }
            }

            // A single character gives only 5 bits and ends up here.
            if (bytes.Count == 0)
            {
                throw new FormatException("The authenticator secret could not be decoded.");
            }

            return bytes.ToArray();
        }
    }
}
