namespace Dazzle.Model
{
    /// <summary>
    /// A store account of the caller, whose analytics token is kept.
    /// </summary>
    public interface IProvider
    {
        string ConfigURL { get; }

        string ServiceRecordId { get; }

        string UserName { get; }

        /// <summary>
        /// Returns the store's ticket response XML.
        /// </summary>
        string GetAnalyticsServiceTokenInfo(bool forceRefresh);
    }
}
