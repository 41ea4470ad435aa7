/*
 * Wraps an Exchange attachment collection as an IAttachmentCollection that holds only file
 * attachments, each wrapped in an ExFileAttachment. Every other attachment kind is left out and
 * recorded in one info log line listing its properties. The list is built once in the constructor,
 * and enumeration walks it.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Microsoft.Exchange.WebServices.Data;
using System.Collections;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    public class ExAttachmentCollection : IAttachmentCollection
    {
        private static Helper m_log = new Helper("ExAttachmentCollection");
        private List<IAttachment> m_attachments = new List<IAttachment>();

        public ExAttachmentCollection(AttachmentCollection attachmentCollection)
        {
            // A null collection returns at once and keeps the empty list from the field
            // initializer, so enumeration yields nothing.
            if (null == attachmentCollection)
            {
                return;
            }

            m_attachments = new List<IAttachment>();
            foreach (var attachment in attachmentCollection)
            {
                if (attachment is FileAttachment)
                {
                    m_attachments.Add(new ExFileAttachment(attachment));
                    continue;
                }

                // Non-file attachments are not added to the list, so this log line is the only
                // trace of them.
                m_log.WriteLog(ZaltavexUtils.Log.LogLevel.info, "Have unsupported attachment: ContentId=" +
                               ExItem.GetPropertyValue(() => attachment.ContentId) + ", Location=" +
                               ExItem.GetPropertyValue(() => attachment.ContentLocation) + ", Type=" +
                               ExItem.GetPropertyValue(() => attachment.ContentType) + ", TypeName=" +
                               ExItem.GetPropertyValue(() => attachment.GetType().FullName) + ", " +
                               $"InLine={ExItem.GetPropertyValue(() => attachment.IsInline)}, " + "Name=" +
                               ExItem.GetPropertyValue(() => attachment.Name) + ", " +
                               $"Size={ExItem.GetPropertyValue(() => attachment.Size)}");
            }
        }

        public IEnumerator<IAttachment> GetEnumerator()
        {
            return m_attachments.GetEnumerator();
        }

        /// <summary>
        /// The non-generic enumerator delegates to the typed one, so both walk the same list.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
