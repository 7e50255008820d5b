namespace Dazzle.BaseClassLibrary
{
    /// <summary>
    /// Encrypts text for the current user, bound to an entropy.
    /// </summary>
    public interface ICryptography
    {
        /// <summary>
        /// Returns the encrypted data as Base64.
        /// </summary>
        string Encrypt(string data, byte[] entropy);

        /// <summary>
        /// Decrypts Base64 made by Encrypt with the same entropy.
        /// </summary>
        string Decrypt(string base64, byte[] entropy);

        byte[] GenerateEntropy(string source, string salt);
    }
}
