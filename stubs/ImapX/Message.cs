// Stand-in for ImapX.Message, MessageContent and Attachment of the ImapX fork: own code written from the callers in
// this repository; not the vendor's code. MIME parsing is done by MimeKit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ImapX.Collections;
using ImapX.Enums;
using MimeKit;
using MimeKit.Encodings;

namespace ImapX
{
    public class Message
    {
        private const MessageFetchMode BodyBits = (MessageFetchMode)(16 | 32 | 64);
        private readonly Folder m_folder;
        private byte[] m_raw;
        private MessageContent[] m_parts;
        private Attachment[] m_attachments;

        internal Message(Folder folder, long uid)
        {
            m_folder = folder;
            UId = uid;
        }

        public long UId { get; private set; }

        public string Subject { get; private set; }

        /// <summary>RFC822.SIZE.</summary>
        public long Size { get; private set; }

        public DateTime? InternalDate { get; private set; }

        /// <summary>The Date header, in UTC.</summary>
        public DateTime? Date { get; private set; }

        public MessageFlagCollection Flags { get; } = new MessageFlagCollection();

        /// <summary>Leaf MIME parts of the message in order (body text, groupware parts, attachments).</summary>
        public MessageContent[] BodyParts
        {
            get
            {
                Parse();
                return m_parts ?? new MessageContent[0];
            }
        }

        public Attachment[] Attachments
        {
            get
            {
                Parse();
                return m_attachments ?? new Attachment[0];
            }
        }

        public System.Net.Mime.ContentType ContentType { get; private set; }

        /// <summary>The whole message as the server holds it (UID FETCH BODY.PEEK[]).</summary>
        public byte[] DownloadRawMessage()
        {
            if (m_raw == null)
            {
                Download(MessageFetchMode.Full, true);
            }
            return m_raw;
        }

        /// <summary>Fetches what mode asks for; with body bits (Basic, Full) the whole message, parsed with MimeKit.</summary>
        public bool Download(MessageFetchMode mode, bool reloadHeaders)
        {
            if (!m_folder.Select())
            {
                return false;
            }
            bool found = false;
            bool ok = m_folder.Client.Execute(r =>
            {
                if (r.Kind == "FETCH")
                {
                    var attributes = ParseFetch(r);
                    if (attributes.TryGetValue("UID", out object uid) && uid as string == UId.ToString())
                    {
                        Apply(attributes);
                        found = true;
                    }
                }
            }, out _, "UID FETCH " + UId + " " + FetchItems(mode));
            return ok && found;
        }

        internal static string FetchItems(MessageFetchMode mode)
        {
            var items = new List<string> { "UID" };
            if ((mode & MessageFetchMode.Flags) != 0)
            {
                items.Add("FLAGS");
            }
            if ((mode & MessageFetchMode.InternalDate) != 0)
            {
                items.Add("INTERNALDATE");
            }
            if ((mode & MessageFetchMode.Size) != 0)
            {
                items.Add("RFC822.SIZE");
            }
            if ((mode & BodyBits) != 0)
            {
                items.Add("BODY.PEEK[]");
            }
            else if ((mode & MessageFetchMode.Headers) != 0)
            {
                items.Add("BODY.PEEK[HEADER]");
            }
            return "(" + string.Join(" ", items) + ")";
        }

        /// <summary>The name/value pairs of "* n FETCH (...)", names in upper case.</summary>
        internal static Dictionary<string, object> ParseFetch(Response response)
        {
            var result = new Dictionary<string, object>();
            var tokens = response.Tokens(3);
            if (tokens.Count > 0 && tokens[0] is List<object> list)
            {
                for (int i = 0; i + 1 < list.Count; i += 2)
                {
                    if (list[i] is string name)
                    {
                        result[name.ToUpperInvariant()] = list[i + 1];
                    }
                }
            }
            return result;
        }

        internal void Apply(Dictionary<string, object> attributes)
        {
            foreach (var pair in attributes)
            {
                switch (pair.Key)
                {
                    case "FLAGS":
                        Flags.Set(((pair.Value as List<object>) ?? new List<object>()).Select(Response.AsText));
                        break;
                    case "INTERNALDATE":
                        InternalDate = ParseInternalDate(Response.AsText(pair.Value));
                        break;
                    case "RFC822.SIZE":
                        Size = long.TryParse(Response.AsText(pair.Value), out long size) ? size : Size;
                        break;
                    case "BODY[HEADER]":
                        ReadHeaders(Bytes(pair.Value));
                        break;
                    case "BODY[]":
                        m_raw = Bytes(pair.Value);
                        m_parts = null;
                        m_attachments = null;
                        ReadHeaders(m_raw);
                        if (Size == 0)
                        {
                            Size = m_raw.Length;
                        }
                        break;
                }
            }
        }

        private static byte[] Bytes(object value)
        {
            return value as byte[] ?? Encoding.UTF8.GetBytes(value as string == "NIL" ? string.Empty : value as string ?? string.Empty);
        }

        private void ReadHeaders(byte[] data)
        {
            var headers = HeaderList.Load(new MemoryStream(data));
            Subject = headers[HeaderId.Subject];
            var date = headers[HeaderId.Date];
            Date = date != null && MimeKit.Utils.DateUtils.TryParse(date, out DateTimeOffset parsed) ? parsed.UtcDateTime : (DateTime?)null;
            var type = headers[HeaderId.ContentType];
            ContentType = type != null && MimeKit.ContentType.TryParse(type, out MimeKit.ContentType ct) ? NetContentType(ct) : null;
        }

        private static MimeMessage Load(byte[] data)
        {
            return MimeMessage.Load(new MemoryStream(data));
        }

        private void Parse()
        {
            if (m_parts != null)
            {
                return;
            }
            if (m_raw == null && m_folder.Client.Behavior.AutoDownloadBodyOnAccess)
            {
                Download(MessageFetchMode.Full, true);
            }
            if (m_raw == null)
            {
                return;
            }
            var message = Load(m_raw);
            var leaves = message.BodyParts.ToList();
            m_parts = leaves.Select(e => new MessageContent(e)).ToArray();
            m_attachments = leaves.Where(IsAttachment).Select(e => new Attachment(e)).ToArray();
        }

        private static bool IsAttachment(MimeEntity entity)
        {
            if (entity.IsAttachment)
            {
                return true;
            }
            bool inline = entity.ContentDisposition != null;
            return !inline && (entity is MessagePart || (entity is MimePart part && !string.IsNullOrEmpty(part.FileName)));
        }

        private static DateTime? ParseInternalDate(string value)
        {
            var words = (value ?? string.Empty).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || !DateTime.TryParseExact(words[0] + " " + words[1], "d-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime local))
            {
                return null;
            }
            var offset = TimeSpan.Zero;
            if (words.Length > 2 && words[2].Length == 5 && int.TryParse(words[2].Substring(1, 2), out int h) && int.TryParse(words[2].Substring(3, 2), out int m))
            {
                offset = new TimeSpan(h, m, 0);
                if (words[2][0] == '-')
                {
                    offset = offset.Negate();
                }
            }
            return DateTime.SpecifyKind(local - offset, DateTimeKind.Utc);
        }

        internal static System.Net.Mime.ContentType NetContentType(MimeKit.ContentType type)
        {
            var result = new System.Net.Mime.ContentType();
            try
            {
                result.MediaType = type.MimeType;
                if (!string.IsNullOrEmpty(type.Charset))
                {
                    result.CharSet = type.Charset;
                }
                if (!string.IsNullOrEmpty(type.Name))
                {
                    result.Name = type.Name;
                }
            }
            catch (FormatException)
            {
            }
            return result;
        }

        internal static ContentTransferEncoding TransferEncoding(MimeEntity entity)
        {
            switch ((entity as MimePart)?.ContentTransferEncoding)
            {
                case MimeKit.ContentEncoding.SevenBit: return ContentTransferEncoding.SevenBit;
                case MimeKit.ContentEncoding.EightBit: return ContentTransferEncoding.EightBit;
                case MimeKit.ContentEncoding.Binary: return ContentTransferEncoding.Binary;
                case MimeKit.ContentEncoding.QuotedPrintable: return ContentTransferEncoding.QuotedPrintable;
                case MimeKit.ContentEncoding.Base64: return ContentTransferEncoding.Base64;
                default: return entity is MessagePart ? ContentTransferEncoding.SevenBit : ContentTransferEncoding.Unknown;
            }
        }

        /// <summary>Transfer-encoded bytes of a leaf part as they stand in the message.</summary>
        internal static byte[] EncodedBytes(MimeEntity entity)
        {
            var buffer = new MemoryStream();
            if (entity is MimePart part && part.Content != null)
            {
                part.Content.Stream.Position = 0;
                part.Content.Stream.CopyTo(buffer);
            }
            else if (entity is MessagePart message && message.Message != null)
            {
                message.Message.WriteTo(buffer);
            }
            return buffer.ToArray();
        }

        /// <summary>Decoded bytes of a leaf part.</summary>
        internal static byte[] DecodedBytes(MimeEntity entity)
        {
            if (entity is MimePart part && part.Content != null)
            {
                var buffer = new MemoryStream();
                part.Content.DecodeTo(buffer);
                return buffer.ToArray();
            }
            return EncodedBytes(entity);
        }
    }

    /// <summary>One leaf MIME part of a message.</summary>
    public class MessageContent
    {
        internal MessageContent(MimeEntity entity)
        {
            ContentId = entity.ContentId ?? string.Empty;
            ContentType = Message.NetContentType(entity.ContentType);
            ContentTransferEncoding = Message.TransferEncoding(entity);
            var encoded = Message.EncodedBytes(entity);
            Size = encoded.Length;
            if (ContentTransferEncoding == ContentTransferEncoding.Base64)
            {
                ContentStream = System.Text.Encoding.ASCII.GetString(encoded);
            }
            else if (entity is TextPart text)
            {
                // as on the wire: MimeKit gives the platform's line ends, IMAP and the versit parsers (VObject) CRLF
                ContentStream = text.Text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
            else
            {
                ContentStream = System.Text.Encoding.UTF8.GetString(Message.DecodedBytes(entity));
            }
            if (entity.ContentDisposition != null)
            {
                try
                {
                    ContentDisposition = new System.Net.Mime.ContentDisposition { DispositionType = entity.ContentDisposition.Disposition.ToLowerInvariant() };
                }
                catch (FormatException)
                {
                }
            }
        }

        /// <summary>Content-ID without the angle brackets; empty when there is none.</summary>
        public string ContentId { get; }

        /// <summary>The part's content: base64 parts still base64-encoded, all others decoded to text.</summary>
        public string ContentStream { get; }

        /// <summary>Size of the transfer-encoded content in bytes.</summary>
        public long Size { get; }

        public System.Net.Mime.ContentType ContentType { get; }

        public ContentTransferEncoding ContentTransferEncoding { get; }

        public System.Net.Mime.ContentDisposition ContentDisposition { get; }
    }

    /// <summary>A part that is an attachment (disposition attachment, or a named part without disposition).</summary>
    public class Attachment
    {
        private readonly MimeEntity m_entity;

        internal Attachment(MimeEntity entity)
        {
            m_entity = entity;
            FileName = (entity as MimePart)?.FileName ?? entity.ContentDisposition?.FileName ?? entity.ContentType.Name;
            ContentType = Message.NetContentType(entity.ContentType);
            ContentTransferEncoding = Message.TransferEncoding(entity);
        }

        public string FileName { get; }

        public System.Net.Mime.ContentType ContentType { get; }

        public bool Downloaded => FileData != null;

        /// <summary>Decoded content (after Download).</summary>
        public byte[] FileData { get; private set; }

        /// <summary>Decoded size in bytes.</summary>
        public long FileSize
        {
            get
            {
                Download();
                return FileData.Length;
            }
        }

        public ContentTransferEncoding ContentTransferEncoding { get; }

        /// <summary>Decodes the content; the message body is already there.</summary>
        public void Download()
        {
            // Decodes from the MimeKit entity of the message body already held and sends no
            // command to the server, unlike ImapX, whose Attachment.Download fetches the part from
            // the server.
            if (FileData == null)
            {
                FileData = Message.DecodedBytes(m_entity);
            }
        }

        /// <summary>The content as text: base64 for base64 parts, else decoded UTF-8 text.</summary>
        public string GetTextData()
        {
            Download();
            return ContentTransferEncoding == ContentTransferEncoding.Base64 ? Convert.ToBase64String(FileData) : System.Text.Encoding.UTF8.GetString(FileData);
        }
    }
}
