/*
 * Adapts an Exchange attachment to IAttachment, supplying its name, media type, size and body as
 * Base64. A file attachment's content is loaded into memory and encoded. An item attachment is
 * wrapped through ExItem.Create and IpmItemBase.Create and loaded to produce the body, and any
 * other kind throws. Load does nothing, so the content is fetched again on every read of
 * Base64Body.
 */
using System.IO;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using System;
using Zaltavex.ExchangeMigratorDefs.Enums;
using ItemAttachment = Microsoft.Exchange.WebServices.Data.ItemAttachment;
using System.Net.Mime;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    public class ExFileAttachment : IAttachment
    {
        private static Helper m_log = new Helper("ExAttachment");

        private readonly Microsoft.Exchange.WebServices.Data.Attachment m_attachment;

        public ExFileAttachment(Microsoft.Exchange.WebServices.Data.Attachment attachment)
        {
            m_attachment = attachment;
        }

        public string Name => m_attachment.Name;

        /// <summary>
        /// Falls back to application/octet-stream when there is no attachment or content type.
        /// Otherwise it parses with System.Net.Mime.ContentType and returns only the media type,
        /// dropping parameters, so "text/plain; charset=utf-8" gives "text/plain"; a malformed
        /// value throws FormatException.
        /// </summary>
        public string MediaType
        {
            get
            {
                if (null == m_attachment || null == m_attachment.ContentType)
                {
                    m_log.WriteLog(LogLevel.info,
                        "Attachment or its ContentType is null. Defaulting MediaType to application/octet-stream");
                    return "application/octet-stream";
                }

                ContentType type = new ContentType(m_attachment.ContentType);

                return type.MediaType;
            }
        }

        public string Base64Body
        {
            get
            {
                FileAttachment fileAttachment = m_attachment as FileAttachment;
                if (null != fileAttachment)
                {
                    // The whole attachment is buffered in memory before encoding, and the Base64
                    // string is about four thirds of the content size.
                    using (MemoryStream mstream = new MemoryStream())
                    {
                        fileAttachment.Load(mstream);

                        return System.Convert.ToBase64String(mstream.ToArray());
                    }
                }

                ItemAttachment itemAttachment = m_attachment as Microsoft.Exchange.WebServices.Data.ItemAttachment;
                if (null != itemAttachment)
                {
                    ExItem exItem = ExItem.Create(itemAttachment.Item);

                    IpmItemBase ipmItem = IpmItemBase.Create(exItem, null, null, string.Empty);
                    // The wrapped item must be loaded before its Base64Body is read.
                    ipmItem.Load(true);

                    return ipmItem.Base64Body;
                }

                // Attachment kinds other than file and item attachments reach this throw.
                throw new NotImplementedException("Unsupported attachment type in Base64Body");
            }
        }

        public long BodySize => m_attachment.Size;

        public void Load()
        {
        }
    }
}
