/*
 * Stores token text encrypted on disk, one file per record id under the local application data
 * folder. Save encrypts with entropy built from the store config URL and a fixed GUID, decodes the
 * Base64 result and writes the raw bytes. Retrieve reads those bytes, re-encodes them and decrypts
 * with the same entropy, so both calls need the same URL. Both hold the same named GateKeeper
 * while reading or writing file contents, and both log errors rather than throw, with Retrieve
 * returning an empty string.
 */
using System;
using System.IO;
using Dazzle;
using Dazzle.BaseClassLibrary;
using Dazzle.BaseClassLibrary.IO;
using Dazzle.Logger;

namespace Dazzle
{
    public class TokenProtector : ITokenProtector
    {
        /// <summary>
        /// Fixed value mixed into every token's entropy, so only the config URL differs between
        /// stores.
        /// </summary>
        private static Guid guid = new Guid("{3CC3B741-1170-44e7-A7FE-494079330325}");
        private ICryptography cryptography;
        public TokenProtector(ICryptography cryptography)
        {
            this.cryptography = cryptography;
        }

        public string GetFilePath(string UniqueID)
        {
            // Path is %LOCALAPPDATA%\Obrotro\SelfService\<UniqueID>.dat. The folder is not
            // created here.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Obrotro\\SelfService\\" + UniqueID + ".dat";
        }

        public void Save(string StoreConfigURL, string UniqueID, string TokenData)
        {
            FileStream myFileStream = null;
            try
            {
                string fileName = this.GetFilePath(UniqueID);
                // Encrypt yields Base64 text; decoding it writes raw bytes, which Retrieve
                // re-encodes before decrypting.
                byte[] textAsBytes = Convert.FromBase64String(this.cryptography.Encrypt(TokenData, this.cryptography.GenerateEntropy(StoreConfigURL, guid.ToString())));
                
                bool isFileExist = File.Exists(fileName);    
                if (!isFileExist)
                {
                    // A new file is created and its stream kept open before the lock is taken. An
                    // existing file is instead reopened with truncation inside the lock, so older,
                    // longer content cannot remain past the new bytes.
                    myFileStream = File.Create(fileName);
                }

                if (textAsBytes != null)
                {
                    using (GateKeeper mutex = new GateKeeper("GalretiaTokenFileProtectorMutex"))
                    {
                        if (isFileExist)
                        {
                            myFileStream = new FileStream(fileName, FileMode.Truncate);
                        }
                        if (myFileStream.CanWrite)
                            myFileStream.Write(textAsBytes, 0, textAsBytes.Length);
                        myFileStream.Close();
                    }
                }

                if (myFileStream != null)
                    myFileStream.Close();
            }
            catch (Exception ex)
            {
                if (myFileStream != null)
                {
                    myFileStream.Close();
                }
                Tracer.DServices.Error("Token save error : Exception {0}", ex.Message);
            }
        }

        /// <summary>
        /// Read may return fewer bytes than requested, so this loops until the buffer is full or
        /// the stream ends, and returns how many bytes arrived.
        /// </summary>
        private int ReadBytes(FileStream stream, byte[] buffer)
        {
            int totalBytesRead = 0;
            while (true)
            {
                int bytesRead = stream.Read(buffer, totalBytesRead, buffer.Length - totalBytesRead);
                if (bytesRead == 0)
                {
                    break;
                }
                totalBytesRead += bytesRead;
                if (totalBytesRead == buffer.Length)
                {
                    break;
                }
            }
            return totalBytesRead;
        }

        public string Retrieve(string StoreConfigURL, string UniqueID)
        {
            string stringFromTokenFile = string.Empty;
            string filePath = GetFilePath(UniqueID);
            if (!File.Exists(filePath))
            {
                Tracer.DServices.Trace("Token Retrieve error : .dat file doesnt exist. returning . . . ");
                // An empty result means no token, which RefreshTokens treats as needing a fresh
                // ticket.
                return "";
            }

            FileStream fileStream = null;

            try
            {
                using (GateKeeper mutex = new GateKeeper("GalretiaTokenFileProtectorMutex"))
                {
                    fileStream = new FileStream(filePath, FileMode.Open);
                    byte[] fileStreamBytes = new byte[fileStream.Length];
                    if (fileStream.CanRead)
                    {
                        ReadBytes(fileStream, fileStreamBytes);
                    }
                    else
                    {
                        throw new IOException("Retrieve failed : Could not read the token file stream.");
                    }

                    // A zero-length file skips decryption and returns an empty string, the same as
                    // a missing file.
                    if (fileStreamBytes.Length != 0)
                    {
                        stringFromTokenFile = this.cryptography.Decrypt(Convert.ToBase64String(fileStreamBytes), this.cryptography.GenerateEntropy(StoreConfigURL, guid.ToString()));
                    }
                }
                fileStream.Close();
            }
            catch (Exception ex)
            {
                if (fileStream != null) fileStream.Close();
                Tracer.DServices.Error("Token Retrieve : Exception {0}", ex.Message);
                // Any read or decrypt exception ends here, and callers see the same empty string
                // as for a missing file.
                return string.Empty;
            }

            return stringFromTokenFile;
        }
    }
}
