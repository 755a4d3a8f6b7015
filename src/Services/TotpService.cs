/*
 * Computes time-based one-time codes: the time-step counter is HMAC-hashed with the Base32-decoded
 * key, and the hash is cut down to the requested number of decimal digits.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;

namespace ZalmeVex.Services
{
    public static class TotpService
    {
        private const int StepSeconds = 30;

        public static string ComputeCode(string secret, int digits, int period, string algorithm, DateTimeOffset? time = null)
        {
            var key = CryptoUtil.Base32Decode(secret);
            var counter = new byte[8];
            // The counter is Unix seconds divided by the period, written as 8 big-endian bytes: at
            // 65 s with period 30 it is 2. A period of 0 throws DivideByZeroException.
            BinaryPrimitives.WriteInt64BigEndian(counter, (time ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() / period);
            var hash = algorithm switch
            {
                "SHA-256" => HMACSHA256.HashData(key, counter),
                "SHA-512" => HMACSHA512.HashData(key, counter),
                _ => HMACSHA1.HashData(key, counter)
            };

            // The low nibble of the last hash byte picks a 4-byte window at offset 0–15, which
            // fits every hash used here. Clearing the top bit keeps the value non-negative. With 6
            // digits, 1234567890 gives 567890, and 42 is padded to "000042".
            var offset = hash[^1] & 0x0F;
            var binary = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF;
            var code = binary % (int)Math.Pow(10, digits);
            return code.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
        }

        public static string FormatCode(string code)
        {
            var half = code.Length / 2;
            // The extra digit of an odd length goes to the second half: "123456" gives "123 456",
            // and "1234567" gives "123 4567".
            return $"{code[..half]} {code[half..]}";
        }

        public static int GetSecondsRemaining(DateTimeOffset? time = null)
        {
            // The result runs from 1 to 30, never 0: at 65 s it is 30 - 5 = 25.
            return StepSeconds - (int)((time ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() % StepSeconds);
        }
    }
}
