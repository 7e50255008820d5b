/*
 * Contract for encrypted token storage keyed by record id, plus file path lookup.
 */
namespace Dazzle
{
    public interface ITokenProtector
    {
        string Retrieve(string StoreConfigURL, string UniqueID);

        void Save(string StoreConfigURL, string UniqueID, string TokenData);

        string GetFilePath(string UniqueID);
    }
}
