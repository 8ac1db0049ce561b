// Replacement for DPAPI (System.Security.Cryptography.ProtectedData and DataProtectionScope), for
// local runs and tests; not the real library, whose package throws PlatformNotSupportedException off
// Windows. Data is sealed with AES-256-GCM under a random 32-byte key created on first use in the
// current user's profile (LocalApplicationData/dpapi-standin/protection.key, mode 0600 on Unix), so
// only that user on that machine can open it. Blob: "PDS" 0x01 | nonce (12) | tag (16) | ciphertext;
// the header and the optional entropy are authenticated (GCM associated data).

using System.IO;

namespace System.Security.Cryptography
{
    /// <summary>
    /// Both scopes use the current user's key: LocalMachine data is not readable by other users
    /// here, unlike Windows.
    /// </summary>
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private const int KeySize = 32;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private static readonly byte[] Magic = { (byte)'P', (byte)'D', (byte)'S', 1 };
        private static readonly int HeaderSize = Magic.Length + NonceSize + TagSize;

        private static readonly object s_Gate = new object();
        private static string s_KeyPath;
        private static byte[] s_Key;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (userData == null)
                throw new ArgumentNullException(nameof(userData));

            byte[] blob = new byte[HeaderSize + userData.Length];
            Magic.CopyTo(blob, 0);
            Span<byte> nonce = blob.AsSpan(Magic.Length, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using (var aes = new AesGcm(GetKey(), TagSize))
                aes.Encrypt(nonce, userData, blob.AsSpan(HeaderSize), blob.AsSpan(Magic.Length + NonceSize, TagSize), AssociatedData(optionalEntropy));
            return blob;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData == null)
                throw new ArgumentNullException(nameof(encryptedData));
            if (encryptedData.Length < HeaderSize || !encryptedData.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                throw new CryptographicException("The data was not protected by this ProtectedData replacement.");

            byte[] plain = new byte[encryptedData.Length - HeaderSize];
            try
            {
                using (var aes = new AesGcm(GetKey(), TagSize))
                    aes.Decrypt(encryptedData.AsSpan(Magic.Length, NonceSize), encryptedData.AsSpan(HeaderSize),
                        encryptedData.AsSpan(Magic.Length + NonceSize, TagSize), plain, AssociatedData(optionalEntropy));
            }
            catch (AuthenticationTagMismatchException ex)
            {
                throw new CryptographicException("The data was protected by another user or machine, with other entropy, or it was altered.", ex);
            }
            return plain;
        }

        private static byte[] AssociatedData(byte[] optionalEntropy)
        {
            byte[] data = new byte[Magic.Length + (optionalEntropy?.Length ?? 0)];
            Magic.CopyTo(data, 0);
            optionalEntropy?.CopyTo(data, Magic.Length);
            return data;
        }

        /// <summary>The current user's key, created on first use; cached per key path.</summary>
        private static byte[] GetKey()
        {
            // DoNotVerify: a fresh profile may not have ~/.local/share yet; CreateKey makes it.
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(profile))
                profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(profile))
                throw new CryptographicException("The current user has no profile folder to keep the protection key in.");
            string directory = Path.Combine(profile, "dpapi-standin");
            string keyPath = Path.Combine(directory, "protection.key");

            lock (s_Gate)
            {
                if (s_Key != null && s_KeyPath == keyPath)
                    return s_Key;
                byte[] key = File.Exists(keyPath) ? ReadKey(keyPath) : CreateKey(directory, keyPath);
                s_KeyPath = keyPath;
                s_Key = key;
                return key;
            }
        }

        private static byte[] ReadKey(string keyPath)
        {
            byte[] key = File.ReadAllBytes(keyPath);
            if (key.Length != KeySize)
                throw new CryptographicException("The protection key file " + keyPath + " is damaged.");
            if (!OperatingSystem.IsWindows() && (File.GetUnixFileMode(keyPath) & ~(UnixFileMode.UserRead | UnixFileMode.UserWrite)) != 0)
                File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return key;
        }

        /// <summary>
        /// Writes a new key to a temporary file and moves it into place without overwriting, so when
        /// two processes start at once one key wins and both use it.
        /// </summary>
        private static byte[] CreateKey(string directory, string keyPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(directory));
            if (OperatingSystem.IsWindows())
                Directory.CreateDirectory(directory);
            else
                Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            byte[] key = RandomNumberGenerator.GetBytes(KeySize);
            string tempPath = keyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            try
            {
                using (var stream = new FileStream(tempPath, options))
                {
                    stream.Write(key, 0, key.Length);
                    stream.Flush(true);
                }
                try
                {
                    File.Move(tempPath, keyPath, false);
                    return key;
                }
                catch (IOException) when (File.Exists(keyPath))
                {
                    return ReadKey(keyPath);
                }
            }
            finally
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }
    }
}
