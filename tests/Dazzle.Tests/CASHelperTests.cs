/*
 * Tests CASHelper against the real TokenProtector from StoreFixture, with TestStore answering
 * fixed ticket XML and counting its fetches, and TestAnalyticsService recording each token it is
 * handed. xUnit builds a new instance for each test and disposes it afterwards, so Updates starts
 * empty and each test's token files are removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dazzle.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dazzle.Tests
{
    public class CASHelperTests : StoreFixture
    {
        private readonly TestAnalyticsService analyticsService = new TestAnalyticsService();
        private readonly CASHelper casHelper;

        public CASHelperTests()
        {
            // tokenProtector is set by the StoreFixture field initializer, which runs before this
            // constructor body.
            casHelper = new CASHelper(tokenProtector, analyticsService);
        }

        private TestStore NewStore(string storeId, string userName, string ticket)
        {
            // Every store in a test shares StoreUrl, so Retrieve with StoreUrl reads what
            // RefreshTokens saved.
            return new TestStore { ConfigURL = StoreUrl, ServiceRecordId = storeId, UserName = userName, Ticket = ticket };
        }

        private static long InSeconds(long seconds)
        {
            // Gives an absolute Unix expiry: 172800 seconds is two days ahead and 3600 is one hour
            // ahead.
            return DateTimeOffset.Now.ToUnixTimeSeconds() + seconds;
        }

        [Fact]
        public void RefreshTokens_StoresTicketEncryptedAndHandsTokenToService()
        {
            string storeId = NewStoreId();
            var store = NewStore(storeId, "alice", Ticket("success", "token-1", InSeconds(172800)));

            casHelper.RefreshTokens(new List<IProvider> { store });

            var update = Assert.Single(analyticsService.Updates);
            Assert.Equal(new[] { storeId, "sb://hub.example.test/", "token-1" }, update);
            // The saved text is expected to be JSON keyed by user name, holding the ticketresponse
            // element as an object.
            var stored = JObject.Parse(tokenProtector.Retrieve(StoreUrl, storeId));
            Assert.Equal("token-1", stored["alice"]["ticketresponse"]["eventHubToken"].ToString());
        }

        [Theory]
        [InlineData(172800, 1)]
        [InlineData(3600, 2)]
        public void RefreshTokens_FetchesAgainOnlyWhenStoredTicketExpiresWithinADay(long expiresIn, int expectedFetches)
        {
            // With 172800, the second refresh finds a ticket that is good for two more days, so
            // there is one fetch and one update. With 3600, the ticket expires within a day, so it
            // is fetched again, giving two of each.
            var store = NewStore(NewStoreId(), "alice", Ticket("success", "token-1", InSeconds(expiresIn)));

            casHelper.RefreshTokens(new List<IProvider> { store });
            casHelper.RefreshTokens(new List<IProvider> { store });

            Assert.Equal(expectedFetches, store.FetchCount);
            Assert.Equal(expectedFetches, analyticsService.Updates.Count);
        }

        [Theory]
        [InlineData("<ticketresponse status=\"failure\"><eventHubToken>t</eventHubToken></ticketresponse>")]
        [InlineData("<ticketresponse status=\"success\"><eventHubToken>t</eventHubToken>")]
        public void RefreshTokens_SavesNothingForFailedOrMalformedTicket(string ticket)
        {
            // The first ticket has a failure status; the second lacks its closing ticketresponse
            // tag, so it is not well-formed XML.
            string storeId = NewStoreId();

            casHelper.RefreshTokens(new List<IProvider> { NewStore(storeId, "alice", ticket) });

            Assert.False(File.Exists(tokenProtector.GetFilePath(storeId)));
            Assert.Empty(analyticsService.Updates);
        }

        [Fact]
        public void RefreshTokens_StoresSecondUserOfSameStoreBesideFirst()
        {
            string storeId = NewStoreId();
            // Both users share one store id, so both are expected to be kept in the one file, with
            // bob's entry not replacing alice's.
            var alice = NewStore(storeId, "alice", Ticket("success", "token-a", InSeconds(172800)));
            var bob = NewStore(storeId, "bob", Ticket("success", "token-b", InSeconds(172800)));

            casHelper.RefreshTokens(new List<IProvider> { alice, bob });

            var stored = JObject.Parse(tokenProtector.Retrieve(StoreUrl, storeId));
            Assert.Equal("token-a", stored["alice"]["ticketresponse"]["eventHubToken"].ToString());
            Assert.Equal("token-b", stored["bob"]["ticketresponse"]["eventHubToken"].ToString());
        }

        [Fact]
        public void DeleteToken_RemovesEachStoresFile()
        {
            var stores = new List<IProvider>
            {
                NewStore(NewStoreId(), "alice", Ticket("success", "token-1", InSeconds(172800))),
                NewStore(NewStoreId(), "alice", Ticket("success", "token-2", InSeconds(172800))),
            };
            casHelper.RefreshTokens(stores);
            // Checks that the files exist first, so the final assertion shows that they were
            // deleted rather than never written.
            Assert.All(stores, store => Assert.True(File.Exists(tokenProtector.GetFilePath(store.ServiceRecordId))));

            casHelper.DeleteToken(stores);

            Assert.All(stores, store => Assert.False(File.Exists(tokenProtector.GetFilePath(store.ServiceRecordId))));
        }

        [Fact]
        public void LogSessionCancellation_LogsOneTerminationEventWithTheNonEmptyProperties()
        {
            var output = new StringWriter();
            TextWriter standardOutput = Console.Out;
            // The Analytics stub writes events to Console.Out, so the output is captured here; the
            // finally block restores it even if the call throws.
            Console.SetOut(output);
            try
            {
                // The user name is empty, and the expected line ends right after store_url, so an
                // empty property is expected to be left out.
                CASHelper.LogSessionCancellation("store-7", StoreUrl, "");
            }
            finally
            {
                Console.SetOut(standardOutput);
            }

            // Exactly one non-empty line means exactly one event was logged.
            string line = Assert.Single(output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            Assert.Contains("Session/Termination", line);
            Assert.EndsWith("store_id=store-7, store_url=" + StoreUrl, line);
        }
    }
}
