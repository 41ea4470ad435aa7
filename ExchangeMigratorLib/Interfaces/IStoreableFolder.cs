/*
 * A storeable object that can also update permissions for a path using login credentials.
 */
using Zaltavex.ExchangeMigratorDefs.Utils;

namespace Zaltavex.ExchangeMigratorLib.Interfaces
{
    public interface IStoreableFolder : IStoreableObject
    {
        void UpdatePermissions(string path, LoginCredentials credentials);
    }
}
