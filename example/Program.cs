/*
 * Runs two sample store accounts through CASHelper: it refreshes their tokens, reads back what
 * TokenProtector saved, refreshes again, logs a session cancellation and deletes the tokens.
 * TokenProtector is shared by CASHelper and this code, so the lines printed after each step show
 * the token files that CASHelper left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dazzle;
using Dazzle.BaseClassLibrary;
using Dazzle.Model;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var tokenProtector = new TokenProtector(new Cryptography());
            // The same tokenProtector instance is used below to read and locate the files that
            // this helper writes.
            var casHelper = new CASHelper(tokenProtector, new AnalyticsService());
            var stores = new List<IProvider>
            {
                new StoreAccount("example-store-1", "https://store-one.example.test/Store", "alice", "sb://hub-one.example.test/"),
                new StoreAccount("example-store-2", "https://store-two.example.test/Store", "bob", "sb://hub-two.example.test/"),
            };
            // StoreFixture.NewStoreId creates this same folder before the tests save, so a token
            // file can be written into it.
            foreach (var store in stores)
            {
                // As an installer would, create the token folder.
                Directory.CreateDirectory(Path.GetDirectoryName(tokenProtector.GetFilePath(store.ServiceRecordId)));
            }

            Console.WriteLine("RefreshTokens for two stores:");
            casHelper.RefreshTokens(stores);
            foreach (var store in stores)
            {
                // Retrieve needs the same config URL that the token was saved under; the tests
                // expect an empty string for another URL or for a missing file.
                Console.WriteLine("Retrieve {0}: {1}", store.ServiceRecordId, tokenProtector.Retrieve(store.ConfigURL, store.ServiceRecordId));
            }

            Console.WriteLine("RefreshTokens again (the stored tickets expire in two days):");
            // The tests expect no new fetch for a stored ticket that expires more than a day
            // ahead, so this call is expected to print no store ticket lines.
            casHelper.RefreshTokens(stores);

            Console.WriteLine("LogSessionCancellation for {0}:", stores[0].ServiceRecordId);
            // Static, so no helper instance is used; the tests expect it to write one
            // Session/Termination analytics event.
            CASHelper.LogSessionCancellation(stores[0].ServiceRecordId, stores[0].ConfigURL, stores[0].UserName);

            Console.WriteLine("DeleteToken for both stores:");
            casHelper.DeleteToken(stores);
            foreach (var store in stores)
            {
                // The tests expect False for each store after DeleteToken.
                Console.WriteLine("  {0} token file exists: {1}", store.ServiceRecordId, File.Exists(tokenProtector.GetFilePath(store.ServiceRecordId)));
            }
        }
    }
}
