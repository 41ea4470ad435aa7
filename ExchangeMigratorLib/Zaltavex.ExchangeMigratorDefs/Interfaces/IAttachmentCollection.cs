using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>The attachments of a source item.</summary>
    public interface IAttachmentCollection : IEnumerable<IAttachment>
    {
    }
}
