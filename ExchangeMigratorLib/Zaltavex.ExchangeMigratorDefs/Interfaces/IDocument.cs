// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A document (file) item; its own content is the newest version.</summary>
    public interface IDocument : IItem, IDownloadedDocumentVersion
    {
        bool HasRevisions { get; }
        List<IRevision> RevisionList { get; }
    }
}
