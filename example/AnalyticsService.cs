// The caller's stand-in for its analytics service: it prints each token update that it receives.
using System;
using Dazzle.BaseClassLibrary.Interop;

namespace Example
{
    public class AnalyticsService : IAnalyticsSrv
    {
        public void UpdateToken(string serviceRecordId, string eventHubEndpoint, string eventHubToken)
        {
            Console.WriteLine("  analytics service: store {0} sends to {1} with token {2}", serviceRecordId, eventHubEndpoint, eventHubToken);
        }
    }
}
