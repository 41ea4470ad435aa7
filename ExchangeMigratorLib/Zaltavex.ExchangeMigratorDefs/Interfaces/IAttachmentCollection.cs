// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>The attachments of a source item.</summary>
    public interface IAttachmentCollection : IEnumerable<IAttachment>
    {
    }
}
