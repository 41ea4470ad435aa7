// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>The downloaded content of a document or of one of its revisions.</summary>
    public interface IDownloadedDocumentVersion
    {
        string FileName { get; }
        ulong ContentSize { get; }
        string Base64EncodedContent { get; }
    }
}
