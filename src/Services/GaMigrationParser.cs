/*
 * Turns a migration URI into accounts. The query's data value is URL-unescaped, Base64-decoded and
 * read as a protobuf message, and each field 1 entry in it holds one set of OTP parameters. Each
 * entry is read field by field into a new Account with a fresh Id, and its raw secret is
 * re-encoded as Base32. Entries of the type numbered TypeHotp are dropped. A bad query, bad Base64
 * or bad protobuf data each end in a FormatException with its own message.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using ZalmeVex.Models;

namespace ZalmeVex.Services
{
    public static class GaMigrationParser
    {
        /// <summary>
        /// OtpParametersField numbers a field in the outer message; the constants below it number
        /// fields inside one entry, so field 1 there is the secret.
        /// </summary>
        private const int OtpParametersField = 1;
        private const int SecretField = 1;
        private const int NameField = 2;
        private const int IssuerField = 3;
        private const int AlgorithmField = 4;
        private const int DigitsField = 5;
        private const int TypeField = 6;
        private const int TypeHotp = 1;

        public static List<Account> Parse(string uri)
        {
            var payload = DecodeData(ReadDataParameter(uri));
            var accounts = new List<Account>();
            try
            {
                var input = new CodedInputStream(payload);
                uint tag;
                // ReadTag returns 0 at the end of the buffer, which ends the loop; any outer field
                // other than 1 is skipped whole.
                while ((tag = input.ReadTag()) != 0)
                {
                    if (WireFormat.GetTagFieldNumber(tag) != OtpParametersField)
                    {
                        input.SkipLastField();
                        continue;
                    }

                    // ReadBytes takes the entry's length-delimited body; decode errors inside
                    // ReadOtpParameters are caught below too, since it runs inside this try.
                    var account = ReadOtpParameters(input.ReadBytes());
                    if (account != null)
                    {
                        accounts.Add(account);
                    }
                }
            }
            catch (InvalidProtocolBufferException)
            {
                // Protobuf decode errors become the same FormatException type that the URI and
                // Base64 steps throw.
                throw new FormatException("The migration data is damaged.");
            }

            return accounts;
        }

        private static string ReadDataParameter(string uri)
        {
            var queryStart = uri.IndexOf('?');
            if (queryStart >= 0)
            {
                foreach (var part in uri[(queryStart + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var pair = part.Split('=', 2);
                    if (pair.Length == 2 && string.Equals(pair[0], "data", StringComparison.OrdinalIgnoreCase) && pair[1].Length > 0)
                    {
                        // UnescapeDataString turns %2B, %2F and %3D back into '+', '/' and '=',
                        // and leaves a literal '+' as it is.
                        return Uri.UnescapeDataString(pair[1]);
                    }
                }
            }

            throw new FormatException("The migration URI has no data.");
        }

        private static byte[] DecodeData(string data)
        {
            try
            {
                // FromBase64String expects standard padded Base64; its own FormatException is
                // replaced by one with a clearer message.
                return Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                throw new FormatException("The migration data is not valid Base64.");
            }
        }

        /// <summary>
        /// Fields missing from an entry keep the zero defaults set here, which map to SHA-1 and 6
        /// digits; if a field repeats, its last value is kept.
        /// </summary>
        private static Account? ReadOtpParameters(ByteString bytes)
        {
            var secret = ByteString.Empty;
            var name = string.Empty;
            var issuer = string.Empty;
            var algorithm = 0;
            var digits = 0;
            var type = 0;

            var input = bytes.CreateCodedInput();
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (WireFormat.GetTagFieldNumber(tag))
                {
                    case SecretField:
                        secret = input.ReadBytes();
                        break;
                    case NameField:
                        name = input.ReadString();
                        break;
                    case IssuerField:
                        issuer = input.ReadString();
                        break;
                    case AlgorithmField:
                        algorithm = input.ReadEnum();
                        break;
                    case DigitsField:
                        digits = input.ReadEnum();
                        break;
                    case TypeField:
                        type = input.ReadEnum();
                        break;
                    default:
                        input.SkipLastField();
                        break;
                }
            }

            // An entry whose type equals TypeHotp (1) gives null and is left out, so fewer
            // accounts can come back than there are entries.
            if (type == TypeHotp)
            {
                return null;
            }

            // A blank name becomes the label "TOTP". A digits value of 2 gives 8 digits and any
            // other value 6. Algorithm 2 gives SHA-256, 3 gives SHA-512 and anything else SHA-1.
            // The period is fixed at 30 because no period field is read, and the "N" format gives
            // a 32-digit hex Id without hyphens.
            return new Account
            {
                Id = Guid.NewGuid().ToString("N"),
                Label = string.IsNullOrWhiteSpace(name) ? "TOTP" : name,
                Issuer = issuer,
                Secret = CryptoUtil.Base32Encode(secret.ToByteArray()),
                Digits = digits == 2 ? 8 : 6,
                Period = 30,
                Algorithm = algorithm switch
                {
                    2 => "SHA-256",
                    3 => "SHA-512",
                    _ => "SHA-1"
                }
            };
        }
    }
}
