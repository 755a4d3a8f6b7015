/*
 * Converts between bytes and unpadded Base32 text over the uppercase A–Z and 2–7 alphabet.
 * Base32Decode rejects spaces, hyphens, padding and lowercase, so typed text needs NormalizeBase32
 * first.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalmeVex.Services
{
    public static class CryptoUtil
    {
        private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string NormalizeBase32(string value)
        {
            return value.Replace(" ", string.Empty).Replace("-", string.Empty).Replace("=", string.Empty).ToUpperInvariant();
        }

        public static byte[] Base32Decode(string secret)
        {
            if (string.IsNullOrEmpty(secret))
            {
                throw new FormatException("Secret is empty.");
            }

            var bytes = new List<byte>(secret.Length * 5 / 8);
            var buffer = 0;
            var bits = 0;
            foreach (var c in secret)
            {
                // Any character outside the alphabet, including a lowercase letter or '=', gives
                // -1 and aborts with FormatException.
                var value = Base32Alphabet.IndexOf(c);
                if (value < 0)
                {
                    throw new FormatException($"Invalid Base32 character '{c}'.");
                }

                // After each byte is emitted its bits are masked off, so buffer never holds more
                // than 12 bits. Example "MY": M=12 and Y=24 give 12<<5|24 = 408 over 10 bits; the
                // top 8 give 408>>2 = 102 (0x66), and 2 zero bits remain.
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    // Bits left over at the end that do not fill a whole byte are dropped.
                    bytes.Add((byte)(buffer >> bits));
                    buffer &= (1 << bits) - 1;
                }
            }

            return bytes.ToArray();
        }

        public static string Base32Encode(byte[] data)
        {
            var sb = new StringBuilder((data.Length * 8 + 4) / 5);
            var buffer = 0;
            var bits = 0;
            foreach (var b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(Base32Alphabet[(buffer >> bits) & 31]);
                }

                buffer &= (1 << bits) - 1;
            }

            // A final partial group is filled with zero bits on the right: 0x66 first yields 12
            // ('M') with 3 bits (value 6) left, then 6<<2 = 24 gives 'Y', so "MY" round-trips.
            if (bits > 0)
            {
                sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
            }

            return sb.ToString();
        }
    }
}
