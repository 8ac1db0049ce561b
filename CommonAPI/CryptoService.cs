/*
 * Encrypts a string under a password and reverses it, packing everything needed to decrypt into
 * one Base64 string laid out as salt (16 bytes), IV (16), AES ciphertext, then an HMAC-SHA256 tag
 * (32). Encrypt and Decrypt each derive a 32-byte key with PBKDF2 from the password and the stored
 * salt, and use that one key both for AES and for the HMAC. Decrypt checks the tag over salt, IV
 * and ciphertext before decrypting, so a wrong password or altered data fails at that check.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace CommonAPI
{
    public class CryptoService
    {
        private const int KeySize = 256 / 8;   // 32 bytes
        private const int IvSize = 128 / 8;    // 16 bytes
        private const int SaltSize = 128 / 8;  // 16 bytes
        private const int Iterations = 1000;   // PBKDF2 strength

        public static string Encrypt(string plainText, string password)
        {
            // A new random salt and IV on every call means encrypting the same text twice gives
            // different output.
            byte[] salt = GenerateRandomBytes(SaltSize);
            byte[] iv = GenerateRandomBytes(IvSize);

            using (var key = new Rfc2898DeriveBytes(password, salt, Iterations))
            {
                byte[] keyBytes = key.GetBytes(KeySize);

                byte[] encrypted;
                using (var aes = Aes.Create())
                {
                    aes.Key = keyBytes;
                    aes.IV = iv;

                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        using (var writer = new StreamWriter(cs))
                            writer.Write(plainText);
                        // The array is read only after the CryptoStream is disposed, since
                        // disposing writes the final padded block; AES pads to whole 16-byte
                        // blocks, so "hi" gives 16 bytes of ciphertext, 80 bytes in total and 108
                        // Base64 characters.
                        encrypted = ms.ToArray();
                    }
                }

                byte[] combined = Combine(salt, iv, encrypted);

                using (var hmac = new HMACSHA256(keyBytes))
                {
                    byte[] mac = hmac.ComputeHash(combined);
                    return Convert.ToBase64String(Combine(combined, mac));
                }
            }
        }

        public static string Decrypt(string encryptedText, string password)
        {
            byte[] encryptedData = Convert.FromBase64String(encryptedText);

            byte[] salt = SubArray(encryptedData, 0, SaltSize);
            byte[] iv = SubArray(encryptedData, SaltSize, IvSize);
            // The tag is the last 32 bytes, and KeySize serves here because an HMAC-SHA256 tag is
            // also 32 bytes; input under 64 bytes makes the ciphertext length negative and the
            // array allocation throws.
            byte[] mac = SubArray(encryptedData, encryptedData.Length - KeySize, KeySize);
            byte[] data = SubArray(encryptedData, SaltSize + IvSize, encryptedData.Length - SaltSize - IvSize - KeySize);

            using (var key = new Rfc2898DeriveBytes(password, salt, Iterations))
            {
                byte[] keyBytes = key.GetBytes(KeySize);

                // Verify integrity
                byte[] combined = Combine(salt, iv, data);
                using (var hmac = new HMACSHA256(keyBytes))
                {
                    byte[] expectedMac = hmac.ComputeHash(combined);
                    if (!AreEqual(mac, expectedMac))
                        throw new CryptographicException("Tampered data or wrong password.");
                }

                // Decrypt
                using (var aes = Aes.Create())
                {
                    aes.Key = keyBytes;
                    aes.IV = iv;

                    using (var ms = new MemoryStream(data))
                    using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (var reader = new StreamReader(cs))
                        return reader.ReadToEnd();
                }
            }
        }

        // Helpers
        private static byte[] GenerateRandomBytes(int length)
        {
            byte[] buffer = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(buffer);
            return buffer;
        }

        private static byte[] Combine(params byte[][] arrays)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    foreach (var a in arrays)
                        ms.Write(a, 0, a.Length);
                    return ms.ToArray();
                }
            }
            catch
            {
                // Any failure while concatenating yields an empty array rather than an exception.
                return new byte[0];
            }
        }

        private static byte[] SubArray(byte[] data, int index, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        private static bool AreEqual(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
