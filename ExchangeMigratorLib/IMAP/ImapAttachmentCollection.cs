/*
 * Wraps each ImapX attachment of a message in an ImapAttachment, keeping the order of the input
 * array, and exposes them as an enumerable of IAttachment. A null array gives an empty collection,
 * so enumerating works for messages without attachments.
 */
namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    using Zaltavex.ExchangeMigratorDefs.Interfaces;

    using ImapX;

    using System.Collections.Generic;

    public class ImapAttachmentCollection : IAttachmentCollection
    {
        private List<ImapAttachment> m_attachmentList = new List<ImapAttachment>();

        public ImapAttachmentCollection(Attachment[] attachmentList)
        {
            if (attachmentList == null)
            {
                return;
            }
            foreach (Attachment attachment in attachmentList)
            {
                m_attachmentList.Add(new ImapAttachment(attachment));
            }
        }

        public IEnumerator<IAttachment> GetEnumerator()
        {
            return m_attachmentList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_attachmentList.GetEnumerator();
        }
    }
}
