/*
 * Represents a stored file as an IMAP item of class IPM.Document whose content is the message's
 * single attachment. The constructor downloads the full message at once and fails unless it has
 * exactly one attachment with Base64 transfer encoding. File name, encoded content and size are
 * captured then, so later reads don't touch the server. The hash is computed from the Base64
 * content, and attachments and revisions are reported as absent.
 */
namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    using Zaltavex.ExchangeMigratorDefs.Interfaces;

    using ImapX;
    using ImapX.Enums;

    using System;
    using System.Collections.Generic;

    class ImapDocument : ImapItem, IDocument, IDownloadedDocumentVersion
    {
        private string m_hash;
        private readonly Zaltavex.ZaltavexUtils.Log.Logger.Helper m_log = new Zaltavex.ZaltavexUtils.Log.Logger.Helper("ImapDocument");

        public string FileName { get; private set; }
        public string Base64EncodedContent { get; private set; }
        public override string ItemClass => "IPM.Document";
        public override bool HasAttachments => false;
        public override IAttachmentCollection Attachments => null;
        public ulong ContentSize { get; private set; }

        // IDocument
        public bool HasRevisions => false;
        public List<IRevision> RevisionList => null;
        public string RevID => null;

        public ImapDocument(Message msg, ImapService service) : base(msg, service)
        {
            m_log.WriteLog(ZaltavexUtils.Log.LogLevel.INFO, string.Format("Downloading message {0} ...", msg.UId));
            // A full fetch is needed because the attachment array and its encoded text are read
            // right below.
            msg.Download(MessageFetchMode.Full, true);

            if (msg.Attachments == null)
            {
                throw new System.Exception("Missing attached file in ImapDocument()");
            }
            if (msg.Attachments.Length != 1)
            {
                throw new System.Exception(string.Format("Cannot handle {0} files in ImapDocument {1}", msg.Attachments.Length, msg.Subject));
            }

            FileName = msg.Attachments[0].FileName;

            // Only Base64 is accepted because the content is kept in its encoded form; any other
            // encoding throws NotImplementedException and the item is not created.
            switch (msg.Attachments[0].ContentTransferEncoding)
            {
                case ContentTransferEncoding.Base64:
                    Base64EncodedContent = msg.Attachments[0].GetTextData();
                    ContentSize = (ulong)msg.Attachments[0].FileSize ;
                    break;
                default:
                    throw new NotImplementedException(string.Format("{0} transfer encoding not implemented", msg.Attachments[0].ContentTransferEncoding));
            }
        }

        /// <summary>
        /// m_hash is passed by reference so the shared helper can store the value it computes from
        /// Base64EncodedContent.
        /// </summary>
        public override string GetHash() => ImapItem.GetHash(() => this.Base64EncodedContent, ref m_hash);
    }
}
