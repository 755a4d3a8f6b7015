// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData), which does not exist on Linux, where the
// tests run. It is compiled only into the tests; the app on Windows uses the real DPAPI. Like DPAPI it binds data to
// the current user: it encrypts with AES-256-GCM under a random key kept in a file that only this user can read.
using System;
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private static readonly Lazy<byte[]> UserKey = new(LoadUserKey);

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var sealedData = new byte[NonceSize + userData.Length + TagSize];
            var nonce = sealedData.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(UserKey.Value, TagSize);
            aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize, userData.Length), sealedData.AsSpan(NonceSize + userData.Length), optionalEntropy);
            return sealedData;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The data is not protected data.");
            }

            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(UserKey.Value, TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize, plain.Length), encryptedData.AsSpan(NonceSize + plain.Length), plain, optionalEntropy);
            return plain;
        }

        private static byte[] LoadUserKey()
        {
            var path = Path.Combine(Path.GetTempPath(), $"zalmevex-dpapi-{Environment.UserName}.key");
            if (!File.Exists(path))
            {
                var options = new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                };
                using var stream = new FileStream(path, options);
                stream.Write(RandomNumberGenerator.GetBytes(32));
            }

            return File.ReadAllBytes(path);
        }
    }
}
