using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>The result of one sync: the changes (the collections are their own enumerators) and the new sync state.
    /// Covariant: a collection of ExItemChange is handed out as one of IItemChange.</summary>
    public interface IChangeCollection<out T> : IEnumerable<T>, IEnumerator<T>
    {
        /// <summary>
        /// Pass this back unchanged to the next SyncItems call.
        /// </summary>
        string SyncState { get; }
        /// <summary>
        /// True means the folder is not complete yet; sync again with the returned state.
        /// </summary>
        bool MoreChangesAvailable { get; }
        int Count { get; }
        bool PropertiesLoaded { get; }
    }
}
