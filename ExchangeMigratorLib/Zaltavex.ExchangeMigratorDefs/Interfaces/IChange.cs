// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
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
        void InitDelete(string id);
    }
}
