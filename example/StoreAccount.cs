// The caller's stand-in for a store account: instead of asking a store server, it prints that the
// store issues a ticket and answers one that it builds for that store.
using System;
using Dazzle.Model;

namespace Example
{
    public class StoreAccount : IProvider
    {
        private readonly string eventHubEndpoint;

        public StoreAccount(string serviceRecordId, string configURL, string userName, string eventHubEndpoint)
        {
            ServiceRecordId = serviceRecordId;
            ConfigURL = configURL;
            UserName = userName;
            this.eventHubEndpoint = eventHubEndpoint;
        }

        public string ConfigURL { get; }
        public string ServiceRecordId { get; }
        public string UserName { get; }

        public string GetAnalyticsServiceTokenInfo(bool forceRefresh)
        {
            Console.WriteLine("  store {0} issues a ticket for {1}", ServiceRecordId, UserName);
            long expiry = DateTimeOffset.Now.AddDays(2).ToUnixTimeSeconds();
            return "<ticketresponse status=\"success\"><eventHubToken>" + Guid.NewGuid().ToString("N") + "</eventHubToken>"
                + "<eventHubEndpoint>" + eventHubEndpoint + "</eventHubEndpoint><expiry>" + expiry + "</expiry></ticketresponse>";
        }
    }
}
