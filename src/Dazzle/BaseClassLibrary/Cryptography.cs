using System;
using System.Security.Cryptography;
using System.Text;

namespace Dazzle.BaseClassLibrary
{
    /// <summary>
    /// Windows data protection in the current user's scope over UTF-8 text, with the entropy as
    /// its optional entropy.
    /// </summary>
    public class Cryptography : ICryptography
    {
        public string Encrypt(string data, byte[] entropy)
        {
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(data), entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        public string Decrypt(string base64, byte[] entropy)
        {
            byte[] plainBytes = ProtectedData.Unprotect(Convert.FromBase64String(base64), entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }

        /// <summary>
        /// The entropy is the UTF-8 bytes of the source followed by the salt.
        /// </summary>
        public byte[] GenerateEntropy(string source, string salt)
        {
            return Encoding.UTF8.GetBytes(source + salt);
        }
    }
}
