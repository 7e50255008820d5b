namespace Dazzle.BaseClassLibrary.Interop
{
    /// <summary>
    /// The caller's analytics service, which sends events with a store's token.
    /// </summary>
    public interface IAnalyticsSrv
    {
        void UpdateToken(string serviceRecordId, string eventHubEndpoint, string eventHubToken);
    }
}
