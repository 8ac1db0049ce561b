using System.Security.Cryptography;
using System.Text;

namespace LocalOprations
{
    // This class is internal in C#, meaning it is only accessible within the same assembly.
    internal static class DpapiEncryption
    {
        // Encrypts the provided plain text using the Data Protection API (DPAPI).
        // Returns the encrypted text as a Base64 string.
        public static string Encrypt(string plainText)
        {
            // If plainText is null, empty or whitespace, return it as-is without attempting encryption.
            if (string.IsNullOrWhiteSpace(plainText))
                return plainText;

            // Convert plain text to bytes, apply DPAPI encryption, and convert result to Base64.
            return System.Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(plainText), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }

        // Decrypts the provided encrypted text using the Data Protection API (DPAPI).
        // Returns the original plain text as a string.
        public static string Decrypt(string encryptedText)
        {
            // If encryptedText is null, empty or whitespace, return it as-is without attempting decryption.
            if (string.IsNullOrWhiteSpace(encryptedText))
                return encryptedText;

            // Convert Base64 string to bytes, decrypt, and convert back to UTF-8 string.
            var data = System.Security.Cryptography.ProtectedData.Unprotect(System.Convert.FromBase64String(encryptedText), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);

            // Decryption needs the same Windows user that encrypted, and it throws on text that is
            // not Base64.
            return System.Text.Encoding.UTF8.GetString(data);
        }
    }
}
