using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A document (file) item; its own content is the newest version.</summary>
    public interface IDocument : IItem, IDownloadedDocumentVersion
    {
        /// <summary>
        /// The document's own content is its newest version.
        /// </summary>
        bool HasRevisions { get; }
        List<IRevision> RevisionList { get; }
    }
}
