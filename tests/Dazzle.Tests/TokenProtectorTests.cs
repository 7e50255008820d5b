/*
 * Tests that TokenProtector keeps one encrypted file per store id and reads it back only under the
 * same store URL.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Dazzle.Tests
{
    public class TokenProtectorTests : StoreFixture
    {
        [Fact]
        public void Save_KeepsOneEncryptedFilePerStoreThatRetrieveReads()
        {
            string storeId = NewStoreId();

            tokenProtector.Save(StoreUrl, storeId, "{\"alice\":\"a longer first token\"}");
            // The second text is shorter than the first, so any bytes left over from the first
            // write would corrupt what Retrieve reads.
            tokenProtector.Save(StoreUrl, storeId, "{\"alice\":\"second\"}");

            string fileText = Encoding.UTF8.GetString(File.ReadAllBytes(tokenProtector.GetFilePath(storeId)));
            // The file holds protected data, so the plain text must not appear in it.
            Assert.DoesNotContain("second", fileText);
            Assert.Equal("{\"alice\":\"second\"}", tokenProtector.Retrieve(StoreUrl, storeId));
        }

        [Fact]
        public void Retrieve_GivesEmptyStringForAnotherStoreUrlOrMissingFile()
        {
            string storeId = NewStoreId();
            tokenProtector.Save(StoreUrl, storeId, "{\"alice\":\"token\"}");

            Assert.Equal(string.Empty, tokenProtector.Retrieve("https://other.example.test/Store", storeId));
            // A fresh id has a folder but no file.
            Assert.Equal(string.Empty, tokenProtector.Retrieve(StoreUrl, NewStoreId()));
        }
    }
}
