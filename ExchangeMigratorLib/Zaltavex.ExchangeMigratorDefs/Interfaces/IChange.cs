using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A change reported by a sync; filled by the change collections through the Init methods.</summary>
    public interface IChange
    {
        string Id { get; }
        ChangeType ChangeType { get; }
        void InitCreate(object change);
        void InitUpdate(object change);
        /// <summary>
        /// A deleted item is known only by its key from the previous sync state.
        /// </summary>
        void InitDelete(string id);
    }
}
