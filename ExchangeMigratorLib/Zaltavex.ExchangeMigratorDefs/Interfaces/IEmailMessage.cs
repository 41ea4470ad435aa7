// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A mail message of the source.</summary>
    public interface IEmailMessage : IItem
    {
        bool IsRead { get; }
        List<string> ImapFlags { get; }
        void InitProperties();
    }
}
