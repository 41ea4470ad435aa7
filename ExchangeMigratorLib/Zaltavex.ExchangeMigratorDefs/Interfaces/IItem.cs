/*
 * Common read-only view of a source item: id, subject and class, MIME content as the EWS managed
 * API MimeContent type, creation time, draft and resend flags, total size, attachments and the
 * owning service.
 */
using System;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>An item in a source folder (ExItem, ImapItem, ZaltaVexDocument).</summary>
    public interface IItem
    {
        string Id { get; }
        string Subject { get; }
        string ItemClass { get; }
        MimeContent MimeContent { get; }
        DateTime? DateTimeCreated { get; }
        bool IsDraft { get; }
        bool IsResend { get; }
        long TotalSize { get; }
        bool HasAttachments { get; }
        IAttachmentCollection Attachments { get; }
        IService Service { get; }
    }
}
