/*
 * Contract for refreshing stored service tokens and deleting them for one or many providers.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using Dazzle.Model;

namespace Dazzle
{
    public interface ICASHelper
    {
        void RefreshTokens(IList<IProvider> providersToRefresh);
        void DeleteToken(IProvider provider);
        void DeleteToken(IList<IProvider> providers);
    }
}
