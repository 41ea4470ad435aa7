namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>The downloaded content of a document or of one of its revisions.</summary>
    public interface IDownloadedDocumentVersion
    {
        string FileName { get; }
        /// <summary>
        /// Size of the document content.
        /// </summary>
        ulong ContentSize { get; }
        string Base64EncodedContent { get; }
    }
}
