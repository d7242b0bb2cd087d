/*
 * Tracks the trial's start time and converted-file count in two copies: an encrypted string in a
 * current-user registry value and the same string in a hidden file under local application data.
 * Save serializes the two fields to JSON, encrypts them with AES under a key hashed from
 * HardwareFingerprint.Generate, and writes each copy separately. Load decrypts whichever copies it
 * can read and picks one. CreateNew only builds an object in memory, so nothing is stored until
 * Save or IncrementFileCount runs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace ObviLix.Core.Licensing
{
    public class TrialData
    {
        private static readonly string TrialFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObviLix", ".license");
        /// <summary>
        /// This is the same key path the license manager uses by default, but under a separate
        /// value name.
        /// </summary>
        private const string RegistryKeyPath = @"SOFTWARE\ObviLix";
        private const string TrialValueName = "TrialData";

        public DateTime TrialStartDate { get; set; }
        public int FilesConverted { get; set; }

        /// <summary>
        /// The start date is in UTC, and the new object is not written anywhere until Save is
        /// called.
        /// </summary>
        public static TrialData CreateNew()
        {
            return new TrialData
            {
                TrialStartDate = DateTime.UtcNow,
                FilesConverted = 0
            };
        }

        public void IncrementFileCount(int count)
        {
            FilesConverted += count;
            // Saves at once, so each increment reaches storage without a separate Save call.
            Save();
        }

        public void Save()
        {
            // Every failure is swallowed, so callers cannot tell whether either copy was written.
            try
            {
                var dto = new TrialDataDto
                {
                    TrialStartDate = TrialStartDate,
                    FilesConverted = FilesConverted
                };
                var json = JsonSerializer.Serialize(dto);
                var encrypted = Encrypt(json);

                // Write to registry
                try
                {
                    // The registry and file writes have separate try blocks, so a failure in one
                    // still lets the other copy be written.
                    using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
                    key.SetValue(TrialValueName, encrypted);
                }
                catch { /* ignore registry errors */ }

                // Write to file
                try
                {
                    var directory = Path.GetDirectoryName(TrialFilePath);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    // File.WriteAllText throws UnauthorizedAccessException on an existing hidden
                    // file, so the attribute is cleared first and set again after writing.
                    if (File.Exists(TrialFilePath))
                    {
                        File.SetAttributes(TrialFilePath, FileAttributes.Normal);
                    }
                    File.WriteAllText(TrialFilePath, encrypted);
                    File.SetAttributes(TrialFilePath, FileAttributes.Hidden);
                }
                catch { /* ignore file errors */ }
            }
            catch { /* ignore save errors completely */ }
        }

        public static TrialData? Load()
        {
            // Each copy is read on its own. A missing, undecryptable or unparsable copy stays null
            // instead of failing the whole load.
            TrialData? regData = null;
            TrialData? fileData = null;

            // Read from registry
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
                var encryptedObj = key?.GetValue(TrialValueName) as string;
                if (!string.IsNullOrEmpty(encryptedObj))
                {
                    var json = Decrypt(encryptedObj);
                    if (json != null)
                    {
                        var dto = JsonSerializer.Deserialize<TrialDataDto>(json);
                        if (dto != null)
                        {
                            regData = new TrialData { TrialStartDate = dto.TrialStartDate, FilesConverted = dto.FilesConverted };
                        }
                    }
                }
            }
            catch { }

            // Read from file
            try
            {
                if (File.Exists(TrialFilePath))
                {
                    var encryptedObj = File.ReadAllText(TrialFilePath);
                    var json = Decrypt(encryptedObj);
                    if (json != null)
                    {
                        var dto = JsonSerializer.Deserialize<TrialDataDto>(json);
                        if (dto != null)
                        {
                            fileData = new TrialData { TrialStartDate = dto.TrialStartDate, FilesConverted = dto.FilesConverted };
                        }
                    }
                }
            }
            catch { }

            // When both copies exist, the higher count wins and a tie returns the registry copy.
            // For example, registry 12 and file 15 returns the file's data, including its start
            // date.
            if (regData != null && fileData != null)
            {
                // Prefer the one with more files converted
                if (regData.FilesConverted < fileData.FilesConverted)
                    return fileData;
                return regData;
            }

            return regData ?? fileData;
        }

        /// <summary>
        /// A separate serialization shape, so only the two counted fields are written.
        /// </summary>
        private class TrialDataDto
        {
            public DateTime TrialStartDate { get; set; }
            public int FilesConverted { get; set; }
        }

        /// <summary>
        /// Output is base64 of a fresh random 16-byte IV followed by the AES ciphertext, which uses
        /// CBC with PKCS7 padding by default. For example, 50 bytes of JSON pad to 64 cipher bytes,
        /// 80 bytes in all, giving 108 base64 characters.
        /// </summary>
        private static string Encrypt(string plainText)
        {
            // If encryption throws, the plain JSON is stored as base64 instead, which is the form
            // Decrypt's fallback reads.
            try
            {
                var key = GetEncryptionKey();
                using var aes = Aes.Create();
                aes.Key = key;
                aes.GenerateIV();

                using var encryptor = aes.CreateEncryptor();
                var plainBytes = Encoding.UTF8.GetBytes(plainText);
                var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

                var result = new byte[aes.IV.Length + cipherBytes.Length];
                Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                Buffer.BlockCopy(cipherBytes, 0, result, aes.IV.Length, cipherBytes.Length);

                return Convert.ToBase64String(result);
            }
            catch { return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText)); }
        }

        private static string? Decrypt(string cipherText)
        {
            try
            {
                var key = GetEncryptionKey();
                var allBytes = Convert.FromBase64String(cipherText);

                using var aes = Aes.Create();
                aes.Key = key;

                // 16 bytes is the AES block and IV size, matching the prefix Encrypt writes.
                var ivSize = 16;
                var iv = new byte[ivSize];
                // Input under 16 bytes makes this length negative and throws, which falls through
                // to the plain base64 reading below.
                var cipherBytes = new byte[allBytes.Length - ivSize];

                Buffer.BlockCopy(allBytes, 0, iv, 0, ivSize);
                Buffer.BlockCopy(allBytes, ivSize, cipherBytes, 0, cipherBytes.Length);

                aes.IV = iv;

                using var decryptor = aes.CreateDecryptor();
                var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                // Fallback for files which might have been saved without AES (plain base64)
                try { return Encoding.UTF8.GetString(Convert.FromBase64String(cipherText)); }
                catch { return null; }
            }
        }

        private static byte[] GetEncryptionKey()
        {
            // SHA-256 of the fingerprint string gives exactly 32 bytes, an AES-256 key, so data
            // saved under one fingerprint needs the same string from Generate to decrypt.
            var machineId = HardwareFingerprint.Generate();
            using var sha256 = SHA256.Create();
            return sha256.ComputeHash(Encoding.UTF8.GetBytes(machineId));
        }
    }
}
