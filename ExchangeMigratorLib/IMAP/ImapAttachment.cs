/*
 * Adapts an ImapX attachment to IAttachment and downloads its data lazily. Load fetches the data
 * only when it is not yet downloaded, and Base64Body calls Load first, then encodes the raw file
 * bytes as Base64. Name, MediaType and BodySize are read straight from the wrapped attachment.
 */
namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    using Zaltavex.ExchangeMigratorDefs.Interfaces;

    using ImapX;

    using System;

    public class ImapAttachment : IAttachment
    {
        private Attachment m_attachment;
        private ZaltavexUtils.Log.Logger.Helper m_log = new ZaltavexUtils.Log.Logger.Helper("ImapAttachment");

        public ImapAttachment(ImapX.Attachment attachment)
        {
            m_attachment = attachment;
        }

        public string Name => m_attachment.FileName;

        public string MediaType => m_attachment.ContentType.MediaType;

        public string Base64Body
        {
            get
            {
                Load();
                m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.INFO, "Attachment " + m_attachment.FileName + " " + (m_attachment.Downloaded ? "" : "not ") + "downloaded");
                // If the download did not complete, callers get an empty string instead of an
                // exception, so an empty body means the data is missing.
                if (!m_attachment.Downloaded)
                {
                    return string.Empty;
                }
                return Convert.ToBase64String(m_attachment.FileData);
            }
        }

        public long BodySize => this.m_attachment.FileSize;

        public void Load()
        {
            if (!m_attachment.Downloaded)
            {
                m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.INFO, "Downloading attachment " + m_attachment.FileName + " ...");
                m_attachment.Download();
            }
        }
    }
}
