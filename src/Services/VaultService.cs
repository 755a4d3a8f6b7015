/*
 * Keeps the account list encrypted in vault.json under the local application data folder. A random
 * 32-byte master key seals the accounts with AES-GCM. The master key is itself sealed under a
 * PBKDF2-SHA256 key derived from the passphrase, then protected with DPAPI for the current user.
 * CreateVault or a successful TryUnlock loads the master key into memory, which SaveAccounts and
 * ValidateVaultIntegrity need, and Lock clears it. Failed unlocks are counted in the file, and the
 * vault is deleted when the count reaches the limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ZalmeVex.Models;

namespace ZalmeVex.Services
{
    public class VaultService
    {
        /// <summary>
        /// The count is written into each vault and backup and read back from there, so files made
        /// with another count still open.
        /// </summary>
        private const int KdfIterations = 600000;
        /// <summary>
        /// The vault is deleted on the failure that brings the stored count to 25; a successful
        /// unlock resets the count to 0.
        /// </summary>
        private const int MaxFailedAttempts = 25;
        private const int KeySize = 32;
        private const int SaltSize = 16;
        private const int NonceSize = 12;
        /// <summary>
        /// Seal writes the nonce, then the ciphertext, then the tag, so its output is 28 bytes
        /// longer than the plaintext.
        /// </summary>
        private const int TagSize = 16;

        private readonly string _directory;
        private byte[]? _masterKey;
        /// <summary>
        /// Snapshot of the last saved or unlocked list, which ValidateVaultIntegrity compares with
        /// the file.
        /// </summary>
        private List<Account> _accounts = new();

        public VaultService(string? directory = null)
        {
            _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalmeVex");
        }

        public string VaultPath => Path.Combine(_directory, "vault.json");

        public bool VaultExists => File.Exists(VaultPath);

        public bool IsUnlocked => _masterKey != null;

        public VaultMetadata GetMetadata()
        {
            if (!VaultExists)
            {
                // The counters and timestamp are stored unencrypted, so this works while the vault
                // is locked.
                return new();
            }

            var file = ReadVault();
            return new VaultMetadata
            {
                Exists = true,
                FailedAttempts = file.FailedAttempts,
                LastUsedUtc = file.LastUsedUtc,
                KdfIterations = file.KdfIterations
            };
        }

        /// <summary>
        /// Any existing vault file is overwritten. The key goes into _masterKey before SaveAccounts
        /// because the private overload throws while locked, and the vault stays unlocked
        /// afterwards.
        /// </summary>
        public VaultPayload CreateVault(string passphrase)
        {
            var file = new VaultFile { LastUsedUtc = UtcNow() };
            var masterKey = RandomNumberGenerator.GetBytes(KeySize);
            WrapMasterKey(file, masterKey, passphrase);
            _masterKey = masterKey;
            SaveAccounts(file, new List<Account>());
            return new VaultPayload();
        }

        /// <summary>
        /// A CryptographicException from the DPAPI layer, the passphrase layer or the account data
        /// counts as one failed attempt: a third failure stores 3 and reports 22 attempts left.
        /// In-memory state changes only after the reset counter has been written.
        /// </summary>
        public UnlockResult TryUnlock(string passphrase)
        {
            var file = ReadVault();
            try
            {
                var masterKey = UnwrapMasterKey(file, passphrase);
                // A stored JSON null gives an empty list.
                var accounts = JsonSerializer.Deserialize<List<Account>>(Open(masterKey, file.Data)) ?? new();
                file.FailedAttempts = 0;
                file.LastUsedUtc = UtcNow();
                WriteVault(file);
                _masterKey = masterKey;
                _accounts = accounts;
                return new UnlockResult { Success = true, Payload = new VaultPayload { Accounts = accounts } };
            }
            catch (CryptographicException)
            {
                file.FailedAttempts++;
                if (file.FailedAttempts >= MaxFailedAttempts)
                {
                    DestroyVault();
                    return new UnlockResult { VaultWiped = true, Message = "Too many failed attempts. The vault was wiped." };
                }

                WriteVault(file);
                var left = MaxFailedAttempts - file.FailedAttempts;
                return new UnlockResult { Message = $"Wrong passphrase. {left} attempts left." };
            }
        }

        public void Lock()
        {
            if (_masterKey != null)
            {
                // The key bytes are overwritten before the reference is dropped.
                CryptographicOperations.ZeroMemory(_masterKey);
            }

            _masterKey = null;
            _accounts = new();
        }

        public void DestroyVault()
        {
            File.Delete(VaultPath);
            Lock();
        }

        /// <summary>
        /// The file is reread so its counters, salt and wrapped key are kept and only the sealed
        /// data changes; this throws while the vault is locked.
        /// </summary>
        public void SaveAccounts(List<Account> accounts)
        {
            SaveAccounts(ReadVault(), accounts);
        }

        /// <summary>
        /// The master key itself stays the same, so the account data is not re-encrypted; only the
        /// salt and wrapped key are replaced.
        /// </summary>
        public void ChangePassphrase(string current, string next)
        {
            var file = ReadVault();
            byte[] masterKey;
            try
            {
                masterKey = UnwrapMasterKey(file, current);
            }
            catch (CryptographicException)
            {
                throw new InvalidOperationException("Current passphrase is incorrect.");
            }

            WrapMasterKey(file, masterKey, next);
            WriteVault(file);
        }

        /// <summary>
        /// The accounts are sealed under a key derived from the backup passphrase with a fresh
        /// salt, with no DPAPI layer, so the file opens with the passphrase alone.
        /// </summary>
        public void ExportBackup(string path, string passphrase, List<Account> accounts)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var backup = new BackupFile
            {
                KdfIterations = KdfIterations,
                Salt = salt,
                Data = Seal(DeriveKey(passphrase, salt, KdfIterations), JsonSerializer.SerializeToUtf8Bytes(accounts))
            };
            File.WriteAllText(path, JsonSerializer.Serialize(backup));
        }

        /// <summary>
        /// The salt and iteration count come from the backup. The imported list is returned and not
        /// saved here, and the vault and in-memory state are left unchanged.
        /// </summary>
        public List<Account> ImportBackup(string path, string passphrase)
        {
            var backup = JsonSerializer.Deserialize<BackupFile>(File.ReadAllText(path)) ?? throw new InvalidDataException("The backup file is empty.");
            try
            {
                var key = DeriveKey(passphrase, backup.Salt, backup.KdfIterations);
                return JsonSerializer.Deserialize<List<Account>>(Open(key, backup.Data)) ?? new();
            }
            catch (CryptographicException)
            {
                throw new InvalidOperationException("Wrong backup passphrase or damaged backup.");
            }
        }

        /// <summary>
        /// Returns true only when the vault is unlocked, the file exists, its data authenticates
        /// under the master key and the decrypted JSON matches a fresh serialization of _accounts
        /// byte for byte.
        /// </summary>
        public bool ValidateVaultIntegrity()
        {
            if (_masterKey == null || !VaultExists)
            {
                return false;
            }

            try
            {
                var stored = Open(_masterKey, ReadVault().Data);
                return stored.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(_accounts));
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException)
            {
                return false;
            }
        }

        private void SaveAccounts(VaultFile file, List<Account> accounts)
        {
            var masterKey = _masterKey ?? throw new InvalidOperationException("The vault is locked.");
            file.Data = Seal(masterKey, JsonSerializer.SerializeToUtf8Bytes(accounts));
            WriteVault(file);
            // The list is copied but the Account objects are not, so later adds or removals in the
            // caller's list leave the snapshot as it is.
            _accounts = new List<Account>(accounts);
        }

        /// <summary>
        /// A fresh salt on each wrap gives a different wrapped key even for the same passphrase;
        /// the iteration count written here is the one unwrap will use.
        /// </summary>
        private static void WrapMasterKey(VaultFile file, byte[] masterKey, string passphrase)
        {
            file.KdfIterations = KdfIterations;
            file.Salt = RandomNumberGenerator.GetBytes(SaltSize);
            var wrapped = Seal(DeriveKey(passphrase, file.Salt, file.KdfIterations), masterKey);
            file.WrappedKey = ProtectedData.Protect(wrapped, null, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// The layers come off in reverse order, and a wrong passphrase or a DPAPI failure both end
        /// in CryptographicException.
        /// </summary>
        private static byte[] UnwrapMasterKey(VaultFile file, string passphrase)
        {
            var wrapped = ProtectedData.Unprotect(file.WrappedKey, null, DataProtectionScope.CurrentUser);
            return Open(DeriveKey(passphrase, file.Salt, file.KdfIterations), wrapped);
        }

        private static byte[] DeriveKey(string passphrase, byte[] salt, int iterations)
        {
            return Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, iterations, HashAlgorithmName.SHA256, KeySize);
        }

        private static byte[] Seal(byte[] key, byte[] plain)
        {
            // Example: 100 plaintext bytes give 128 bytes, with the nonce at 0–11, the ciphertext
            // at 12–111 and the tag at 112–127. Each call draws a new random nonce.
            var sealedData = new byte[NonceSize + plain.Length + TagSize];
            var nonce = sealedData.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, plain, sealedData.AsSpan(NonceSize, plain.Length), sealedData.AsSpan(NonceSize + plain.Length));
            return sealedData;
        }

        private static byte[] Open(byte[] key, byte[] sealedData)
        {
            // Input that is too short throws CryptographicException, so callers' existing catch
            // blocks handle it; exactly 28 bytes give an empty plaintext.
            if (sealedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The encrypted data is too short.");
            }

            var plain = new byte[sealedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(sealedData.AsSpan(0, NonceSize), sealedData.AsSpan(NonceSize, plain.Length), sealedData.AsSpan(NonceSize + plain.Length), plain);
            return plain;
        }

        private VaultFile ReadVault()
        {
            // A file that holds JSON null gives InvalidDataException.
            return JsonSerializer.Deserialize<VaultFile>(File.ReadAllText(VaultPath)) ?? throw new InvalidDataException("The vault file is empty.");
        }

        private void WriteVault(VaultFile file)
        {
            // The folder may not exist yet when the first save happens.
            Directory.CreateDirectory(_directory);
            File.WriteAllText(VaultPath, JsonSerializer.Serialize(file));
        }

        private static string UtcNow()
        {
            return DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// On-disk layout: System.Text.Json writes byte arrays as Base64 strings, and only
        /// WrappedKey and Data hold encrypted bytes.
        /// </summary>
        private sealed class VaultFile
        {
            public int FailedAttempts { get; set; }
            public string? LastUsedUtc { get; set; }
            public int KdfIterations { get; set; }
            public byte[] Salt { get; set; } = Array.Empty<byte>();
            public byte[] WrappedKey { get; set; } = Array.Empty<byte>();
            public byte[] Data { get; set; } = Array.Empty<byte>();
        }

        private sealed class BackupFile
        {
            public int KdfIterations { get; set; }
            public byte[] Salt { get; set; } = Array.Empty<byte>();
            public byte[] Data { get; set; } = Array.Empty<byte>();
        }
    }
}
