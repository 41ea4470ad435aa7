using ImapX;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    /// <summary>
    /// Abstract wrapper that exposes a downloaded IMAP message through the migrator's item
    /// interface; subclasses supply ItemClass and may override hashing and attachment handling.
    /// </summary>
    public abstract class ImapItem : ExchangeMigratorDefs.Interfaces.IItem
    {
        Message m_message;
        readonly ImapService m_service;
        /// <summary>
        /// Lazily filled copy of the message flags; it stays null until PopulateFlags runs on the
        /// first flag lookup.
        /// </summary>
        List<string> m_flags;
        private ZaltavexUtils.Log.Logger.Helper m_log = new ZaltavexUtils.Log.Logger.Helper("ImapItem");

        public ImapItem(Message message, ImapService service)
        {
            m_message = message;
            m_service = service;
        }

        public string Id
        {
            // The IMAP UID is converted to a string and used as the item identifier.
            get { return Convert.ToString(m_message.UId); }
        }

        public string Subject
        {
            get { return m_message.Subject; }
        }

        public MimeContent MimeContent
        {
            get
            {
                // Each call downloads the full raw message again; nothing here caches the bytes.
                byte[] rawData = m_message.DownloadRawMessage();
                string charSet;
                // When the message has no content type or no charset, the MIME content is labelled
                // ASCII.
                charSet = m_message.ContentType == null ||
                          String.IsNullOrEmpty(m_message.ContentType.CharSet)
                          ? "ASCII"
                          : m_message.ContentType.CharSet;
                return new MimeContent(charSet, rawData);
            }
        }

        public DateTime? DateTimeCreated
        {
            get
            {
                // The server's INTERNALDATE is preferred; the message's own Date value is used
                // only when it is absent.
                return m_message.InternalDate.HasValue
                    ? m_message.InternalDate
                    : m_message.Date;
            }
        }

        public abstract string ItemClass { get; }

        public bool IsDraft
        {
            get { return GetFlag("\\Draft"); }
        }

        public bool IsResend
        {
            get { return GetFlag("$Forwarded"); }
        }

        public long BodySize
        {
            get { return m_message.Size; }
        }

        public long TotalSize {
            get
            {
                long totalSize = 0; // BodySize (RFC822.SIZE) holds the whole message, the body parts counted here too
                foreach (var part in m_message.BodyParts)
                {
                    totalSize += part.Size;
                }
                // Taking the larger value keeps the total at no less than BodySize, even when the
                // parts add up to less.
                return Math.Max(totalSize, BodySize);
            }
        }
 
        public virtual bool HasAttachments
        {
            get { return m_message.Attachments.Length > 0; }
        }

        public virtual ExchangeMigratorDefs.Interfaces.IAttachmentCollection Attachments
        {
            get
            {
                // Callers get null rather than an empty collection when there are no attachments.
                return HasAttachments ? new ImapAttachmentCollection(m_message.Attachments) : null;
            }
        }

        public ExchangeMigratorDefs.Interfaces.IService Service
        {
            get
            {
                return m_service;
            }
        }

        /// <summary>
        /// The base item has no hash, so it returns an empty string.
        /// </summary>
        public virtual string GetHash()
        {
            return String.Empty;
        }

        /// <summary>
        /// Memoizes the hash in the caller's field: a non-empty target is returned as-is, so dataFn
        /// runs only on the first call.
        /// </summary>
        protected static string GetHash(Func<string> dataFn, ref string target)
        {
            if (!String.IsNullOrEmpty(target))
            {
                return target;
            }

            using (var hasher = SHA256.Create())
            {
                byte[] data = hasher.ComputeHash(Encoding.ASCII.GetBytes(dataFn()));
                // The 32-byte SHA-256 digest becomes 64 uppercase hex characters once the dashes
                // are removed.
                target = BitConverter.ToString(data).Replace("-", "");
                return target;
            }
        }

        protected bool GetFlag(string flag)
        {
            PopulateFlags();
            return m_flags.Contains(flag);
        }

        protected List<string> GetFlagList()
        {
            PopulateFlags();
            // The cached list itself is returned, so any changes a caller makes to it are seen by
            // later GetFlag calls.
            return m_flags;
        }

        void PopulateFlags()
        {
            if (m_flags == null)
            {
                m_flags = new List<string>();
                foreach (string flag in m_message.Flags)
                {
                    m_flags.Add(flag);
                }
            }
        }
    }
}
