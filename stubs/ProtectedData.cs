// Stand-in for Windows data protection, which is not on this machine: a random key per user, kept
// in a file in the user's profile folder, is mixed with the entropy and encrypts with AES-GCM, so
// that another entropy or a changed file throws CryptographicException.
using System;
using System.IO;

namespace System.Security.Cryptography
{
    /// <summary>
    /// Only CurrentUser is defined in this stub; the public enum also has LocalMachine.
    /// </summary>
    public enum DataProtectionScope
    {
        CurrentUser = 0,
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private static readonly Lazy<byte[]> userKey = new Lazy<byte[]>(LoadOrCreateUserKey);

        /// <summary>
        /// The scope argument is ignored in this stub, and a null userData throws
        /// NullReferenceException, where the public method throws ArgumentNullException.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            byte[] result = new byte[NonceSize + userData.Length + TagSize];
            Span<byte> nonce = result.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using (var aes = new AesGcm(KeyFor(optionalEntropy), TagSize))
            {
                aes.Encrypt(nonce, userData, result.AsSpan(NonceSize, userData.Length), result.AsSpan(NonceSize + userData.Length));
            }
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The data is too short to be protected data.");
            }
            byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(KeyFor(optionalEntropy), TagSize))
            {
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize, plain.Length), encryptedData.AsSpan(NonceSize + plain.Length), plain);
            }
            return plain;
        }

        private static byte[] KeyFor(byte[] entropy)
        {
            return HMACSHA256.HashData(userKey.Value, entropy ?? Array.Empty<byte>());
        }

        private static byte[] LoadOrCreateUserKey()
        {
            string keyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".protecteddata-stub.key");
            if (!File.Exists(keyPath))
            {
                File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(32));
            }
            return File.ReadAllBytes(keyPath);
        }
    }
}
