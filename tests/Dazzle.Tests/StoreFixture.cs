/*
 * Shared setup for the test classes: each derived test gets a real TokenProtector, store ids whose
 * token folders already exist, ticket XML in the store's format, and cleanup on Dispose. TestStore
 * and TestAnalyticsService stand in for the store account and the analytics service, and record
 * what CASHelper asks of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dazzle.BaseClassLibrary;
using Dazzle.BaseClassLibrary.Interop;
using Dazzle.Model;

namespace Dazzle.Tests
{
    /// <summary>
    /// A real TokenProtector over unique store ids, whose token files are removed afterwards.
    /// </summary>
    public abstract class StoreFixture : IDisposable
    {
        protected const string StoreUrl = "https://store.example.test/Store";
        protected readonly TokenProtector tokenProtector = new TokenProtector(new Cryptography());
        private readonly List<string> storeIds = new List<string>();

        protected string NewStoreId()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each id is unique across
            // tests and runs.
            string storeId = "test-" + Guid.NewGuid().ToString("N");
            storeIds.Add(storeId);
            // Only the folder of the token file is created; Save is expected to write the file
            // itself.
            Directory.CreateDirectory(Path.GetDirectoryName(tokenProtector.GetFilePath(storeId)));
            return storeId;
        }

        protected static string Ticket(string status, string token, long expiry)
        {
            return "<ticketresponse status=\"" + status + "\"><eventHubToken>" + token + "</eventHubToken>"
                + "<eventHubEndpoint>sb://hub.example.test/</eventHubEndpoint><expiry>" + expiry + "</expiry></ticketresponse>";
        }

        public void Dispose()
        {
            foreach (string storeId in storeIds)
            {
                // File.Delete does not throw for a missing file, so ids whose ticket was never
                // saved are fine; the folders are left in place.
                File.Delete(tokenProtector.GetFilePath(storeId));
            }
        }
    }

    public class TestStore : IProvider
    {
        public string ConfigURL { get; set; }
        public string ServiceRecordId { get; set; }
        public string UserName { get; set; }
        public string Ticket { get; set; }
        public int FetchCount { get; private set; }

        /// <summary>
        /// forceRefresh is ignored, and every call counts, so FetchCount shows how often CASHelper
        /// asked for a ticket.
        /// </summary>
        public string GetAnalyticsServiceTokenInfo(bool forceRefresh)
        {
            FetchCount++;
            return Ticket;
        }
    }

    public class TestAnalyticsService : IAnalyticsSrv
    {
        /// <summary>
        /// Each entry holds the store id, endpoint and token, in the order that UpdateToken
        /// receives them.
        /// </summary>
        public readonly List<string[]> Updates = new List<string[]>();

        public void UpdateToken(string serviceRecordId, string eventHubEndpoint, string eventHubToken)
        {
            Updates.Add(new[] { serviceRecordId, eventHubEndpoint, eventHubToken });
        }
    }
}
