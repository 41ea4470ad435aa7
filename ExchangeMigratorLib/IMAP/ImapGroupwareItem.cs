/*
 * Builds an event, task, contact, contact group or sticky note item from an IMAP message that
 * carries its data as a versit MIME part. The constructor maps the expected item class to a versit
 * type, downloads the message, takes the first non-empty part of a matching media type as the
 * versit text, and gathers the remaining attachments. It then rewrites the text in place.
 * Distribution lists become a member collection, and for IMAP-only or Kerio sources, sticky notes
 * become VNOTE and cid-referenced contact photos are inlined. GetVersit returns the text with
 * attachments appended as ATTACH lines; it and SkipItem both apply the configured size limit.
 */
namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    using Zaltavex.ExchangeMigratorDefs.Interfaces;
    using Zaltavex.ExchangeMigratorJournal.Settings;
    using Zaltavex.ExchangeMigratorLib.Utils;

    using ImapX;
    using ImapX.Enums;

    using Microsoft.Exchange.WebServices.Data;

    using System;
    using System.Linq;
    using System.Text.RegularExpressions;

    public class ImapGroupwareItem : ImapItem, IVersitItem, IContactGroup
    {
        ZaltavexUtils.Log.Logger.Helper m_log = new ZaltavexUtils.Log.Logger.Helper("ImapGroupwareItem");
        /// <summary>
        /// Singleline lets .* cross line breaks, and \2 ties the END to the same component type as
        /// the BEGIN. Because groups 1 and 3 are greedy, group 4 starts at the last END of that
        /// type. For example, in a VCALENDAR holding one VEVENT, group 4 begins at "END:VEVENT", so
        /// text inserted between groups 3 and 4 lands inside the component.
        /// </summary>
        private static readonly Regex m_versitRegex = new Regex(@"^(.*BEGIN:)(VEVENT|VTODO|VNOTE|VCARD)(.*)(END:\2.*)$", RegexOptions.Singleline);
        /// <summary>
        /// The versit text being migrated; the conversion steps rewrite it, and it is set to null
        /// once a distribution list has been converted.
        /// </summary>
        private string m_versit;
        private string m_itemClass;
        private string m_hash;
        /// <summary>
        /// Null when the message has no attachment besides the versit part.
        /// </summary>
        private readonly ImapAttachmentCollection m_attachments;

        private enum VersitType
        {
            Unknown,
            Event,
            Task,
            Contact,
            Note
        }

        public override bool HasAttachments => m_attachments != null;
        public override IAttachmentCollection Attachments => m_attachments;

        /// <summary>
        /// Filled only when the contact is a distribution list; stays null for all other items.
        /// </summary>
        public GroupMemberCollection Members { get; private set; }

        public ImapGroupwareItem(Message msg, ImapService service, string expectedItemClass) : base(msg, service)
        {
            var expectedVersitType = VersitType.Unknown;
            // Any class outside these four throws before the message is downloaded.
            switch (expectedItemClass)
            {
                case "IPM.Appointment":
                    expectedVersitType = VersitType.Event;
                    break;
                case "IPM.Task":
                    expectedVersitType = VersitType.Task;
                    break;
                case "IPM.Contact":
                    expectedVersitType = VersitType.Contact;
                    break;
                case "IPM.StickyNote":
                    expectedVersitType = VersitType.Note;
                    break;
                default:
                    throw new Exception("Item class " + expectedItemClass + " not supported");
            }
            m_itemClass = expectedItemClass;

            msg.Download(MessageFetchMode.Full, true);

            m_versit = null;
            int attachmentOffset = -1;
            // The loop stops at the first matching part that yields text, so later matching parts
            // are ignored. Base64 parts are decoded as UTF-8; other encodings are taken as they
            // are.
            for (int i = 0; i < msg.BodyParts.Length && m_versit == null; i++)
            {
                if (!String.IsNullOrEmpty(msg.BodyParts[i].ContentStream) && 
                    ExpectedMimePart(msg.BodyParts[i].ContentType.MediaType, expectedVersitType))
                {
                    switch (msg.BodyParts[i].ContentTransferEncoding)
                    {
                        case ContentTransferEncoding.Base64:
                            m_versit = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(msg.BodyParts[i].ContentStream));
                            break;
                        default:
                            m_versit = msg.BodyParts[i].ContentStream; // let use 7bit & 8bit
                            break;
                    }
                    // The index is kept only when the versit part is itself an attachment, so it
                    // can be removed from the attachment list below; an inline part leaves the
                    // offset at -1.
                    if (msg.BodyParts[i].ContentDisposition?.DispositionType == @"attachment")
                    {
                        attachmentOffset = i;
                    }
                }
            }
            // Each body part is logged with its type and body before throwing, to show what the
            // message actually contained.
            if (String.IsNullOrEmpty(m_versit))
            {
                for (int i=0; i< msg.BodyParts.Length; i++)
                {
                    m_log.WriteLog(ZaltavexUtils.Log.LogLevel.INFO, string.Format("BodyPart[{0}]: ContentType=\"{1}\", Body=\"{2}\"", i, msg.BodyParts[i].ContentType.MediaType, msg.BodyParts[i].ContentStream));
                }
                throw new Exception("Attempt to download MIME body failed or unexpected item type downloaded");
            }

            // the versit part itself is no attachment of the item: skip it by its index among the attachments
            int versitAttachmentIndex = attachmentOffset != -1 ? msg.BodyParts.Take(attachmentOffset).Count(part => part.ContentDisposition?.DispositionType == @"attachment") : -1;
            var attachments = msg.Attachments.Where((attachment, index) => index != versitAttachmentIndex).ToArray();
            // An empty result becomes null, so HasAttachments is false and GetVersit returns the
            // text unchanged.
            m_attachments = attachments == null || attachments.Length == 0 ? null : new ImapAttachmentCollection(attachments);

            // This runs first, so a distribution list has its class changed to IPM.DistList and
            // its text cleared before the contact photo step, which then does not apply to it.
            this.ConvertIfDistribList();
            // The note and photo rewrites happen only for these two migration sources; other
            // sources keep the versit text as downloaded.
            if (MigratorSettings.Instance.MigrationSource == Zaltavex.ExchangeMigratorDefs.Enums.MigrationSourceType.IMAPSourceOnly ||
                MigratorSettings.Instance.MigrationSource == Zaltavex.ExchangeMigratorDefs.Enums.MigrationSourceType.Kerio)
            {
                if (expectedVersitType == VersitType.Note)
                {
                    ConvertStickyNote();
                }
                if (expectedVersitType == VersitType.Contact && ItemClass.Equals("IPM.Contact"))
                {
                    FixContactPhoto(msg);
                }
            }

            // Contacts and notes pass without a check. Events must contain BEGIN:VEVENT and tasks
            // BEGIN:VTODO; for example, a text/calendar part holding only a VTODO in an
            // IPM.Appointment item throws.
            if (expectedVersitType != VersitType.Contact &&
                expectedVersitType != VersitType.Note &&                                     
                !(m_versit != null && m_versit.Contains("BEGIN:VEVENT") && m_itemClass.Equals("IPM.Appointment")) &&
                    !(m_versit != null && m_versit.Contains("BEGIN:VTODO") && m_itemClass.Equals("IPM.Task")))
            {
                throw new System.Exception("Item is not valid " + m_itemClass + ". Versit: " + m_versit);
            }
        }

        // IMAPItem
        public override string ItemClass => m_itemClass;

        // ISyncableItem
        public DateTime? LastModifiedTime => null;
        /// <summary>
        /// Sensitivity is not read from the versit data; every item reports Normal.
        /// </summary>
        public Sensitivity Sensitivity => Sensitivity.Normal;

        // IHashable
        public override string GetHash() => ImapItem.GetHash(() => this.GetVersit(), ref m_hash);

        // IVersitItem
        public string GetVersit()
        {
            // After distribution-list conversion m_versit is null, so this throws for such items.
            if(m_versit == null)
            {
                throw new InvalidOperationException("m_versit is empty in GetVersit()");
            }
            long size = CalculateSize();
            // The limit is set in megabytes and converted to bytes; for example, 25 gives
            // 26,214,400. The size compared is the versit character count plus every attachment's
            // FileSize, and exceeding it throws here.
            if (size > MigratorSettings.Instance.MessageSizeLimit * 1024 * 1024)
            {
                throw new Exception("Size limit exceeded");
            }

            if (!HasAttachments)
            {
                return m_versit;
            }

            string attaches = "";
            // Each attachment is downloaded and becomes one ATTACH line carrying its file name,
            // media type and Base64 data, ending in a newline.
            foreach (IAttachment attachment in Attachments)
            {
                attachment.Load();
                attaches += "ATTACH;X-FILENAME=" + attachment.Name + ";FMTTYPE=" + attachment.MediaType + ";ENCODING=BASE64;VALUE=BINARY:" + attachment.Base64Body + "\n";
            }
            var versitMatch = m_versitRegex.Match(m_versit);
            // If the text cannot be split around the component, the attachments are left out and
            // the plain text is returned after an error log.
            if(!versitMatch.Success)
            {
                m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.ERROR, "Unable to append attachments to versit item. Failed to parse source versit");
                return m_versit;
            }

            m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.INFO, "Appended groupware attachments to versit item");
            // The attachment lines and one extra newline go just before the final END line of the
            // component.
            return versitMatch.Groups[1].Value + versitMatch.Groups[2].Value + versitMatch.Groups[3].Value + attaches + "\n" + versitMatch.Groups[4].Value;
        }

        /// <summary>
        /// Uses the same size rule as GetVersit but reports a skip with a status message instead of
        /// throwing, so callers can pass over large items before GetVersit would fail.
        /// </summary>
        public bool SkipItem(out string statusMsg)
        {
            long size = CalculateSize();
            if (size > Zaltavex.ExchangeMigratorJournal.Settings.MigratorSettings.Instance.MessageSizeLimit * 1024 * 1024)
            {
                statusMsg = "Size limit exceeded";
                return true;
            }
            statusMsg = string.Empty;
            return false;
        }

        /// <summary>
        /// Media types are compared case-insensitively. Events and tasks share text/calendar and
        /// are told apart later by the content.
        /// </summary>
        private bool ExpectedMimePart(string contentType, VersitType expectedVersitType)
        {
            switch (expectedVersitType)
            {
                case VersitType.Contact:
                    return contentType.Equals("text/vcard", System.StringComparison.OrdinalIgnoreCase) ||
                        contentType.Equals("text/x-vcard", System.StringComparison.OrdinalIgnoreCase) ||
                        contentType.Equals("text/x-vcard-dl", System.StringComparison.OrdinalIgnoreCase);
                case VersitType.Event:
                case VersitType.Task:
                    return contentType.Equals("text/calendar", System.StringComparison.OrdinalIgnoreCase);
                case VersitType.Note:
                    return contentType.Equals("text/x-stickynote", System.StringComparison.OrdinalIgnoreCase);
                default:
                    return false;
            }
        }

        private long CalculateSize()
        {
            // This counts characters of the text, not encoded bytes.
            long size = m_versit == null ? 0 : m_versit.Length;
            if (Attachments == null)
            {
                return size;
            }
            foreach (IAttachment attachment in Attachments)
            {
                size += attachment.BodySize;
            }
            return size;
        }

        /// <summary>
        /// Looks up the MIME part whose Content-ID equals cid and returns its data as Base64 for an
        /// inline vCard PHOTO, with its media type returned through contentType. Base64 parts only
        /// lose their line breaks; quoted-printable parts are re-encoded from the UTF-8 bytes of
        /// their ContentStream. Other encodings are logged and the search goes on. A null result
        /// and null type mean no usable part was found.
        /// </summary>
        private String GetPhotoAttachmentContent(Message msg, string cid, out string contentType)
        {
            foreach (ImapX.MessageContent content in msg.BodyParts)
            {
                if (cid.Equals(content.ContentId))
                {
                    switch (content.ContentTransferEncoding)
                    {
                        case ContentTransferEncoding.QuotedPrintable:
                            contentType = content.ContentType.MediaType;
                            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(content.ContentStream));
                        case ContentTransferEncoding.Base64:
                            contentType = content.ContentType.MediaType;
                            return content.ContentStream.Replace("\r", "").Replace("\n", ""); // one vCard line
                        default:
                            m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.ERROR, "Unsupported contact photo attachment format");
                            break;
                    }
                }
            }
            contentType = null;
            return null;
        }

        /// <summary>
        /// Replaces PHOTO lines of the form VALUE=URI with a "cid:" value by an embedded
        /// "PHOTO;ENCODING=B;TYPE=&lt;type&gt;:&lt;data&gt;" line built from the referenced MIME
        /// part. FN is remembered only to name the contact in log messages, so it shows there only
        /// if it comes before PHOTO.
        /// </summary>
        private void FixContactPhoto(Message msg)
        {
            if (m_versit == null)
            {
                return;
            }
            var vcardLines = VObject.ParseLines(m_versit);
            var fixedVCardLines = new System.Collections.Generic.List<string>();
            bool fixedAttachment = false;
            string fullName = null;

            foreach (string vcardLine in vcardLines)
            {
                var line = VObject.ParseLine(vcardLine);
                if (line != null && line.name.Equals("FN", System.StringComparison.OrdinalIgnoreCase))
                {
                    fullName = line.value;
                }
                if (line != null && line.name.Equals("PHOTO", System.StringComparison.OrdinalIgnoreCase))
                {
                    for (int i = 0; i < line.paramNames.Count; i++)
                    {
                        string name = line.paramNames[i].Value;
                        string value = line.paramValues[i].Value;
                        if (name.Equals("VALUE", System.StringComparison.OrdinalIgnoreCase) && value.Equals("URI", System.StringComparison.OrdinalIgnoreCase))
                        {
                            if (line.value.StartsWith("cid:", System.StringComparison.OrdinalIgnoreCase))
                            {
                                // Drops the four characters of "cid:"; for example, "cid:photo1"
                                // gives "photo1".
                                string cid = line.value.Substring(4);
                                string contentType;
                                string content = GetPhotoAttachmentContent(msg, cid, out contentType);
                                if (content != null)
                                {
                                    fixedVCardLines.Add(line.name + ";ENCODING=B;TYPE=" + contentType + ":" + content);
                                    fixedAttachment = true;
                                }
                                else
                                {
                                    m_log.WriteLog(ZaltavexUtils.Log.LogLevel.ERROR, $"Failed to fix contact photo, uid: {msg.UId}({fullName})");
                                    fixedVCardLines.Add(vcardLine);
                                    // When the part cannot be found, the original line is kept and
                                    // the parameter scan stops.
                                    break;
                                }
                            }
                            else
                            {
                                m_log.WriteLog(ZaltavexUtils.Log.LogLevel.WARNING, $"Contact photo is URI but it is not cid({line.value}), uid:{msg.UId}({fullName})");
                                break;
                            }
                        }
                    }
                }
                else
                {
                    fixedVCardLines.Add(vcardLine);
                }
            }
            // In the rebuilt list a PHOTO line is kept only when its cid lookup failed. The list
            // replaces the text only when at least one photo was inlined; otherwise the text stays
            // as downloaded.
            if (fixedAttachment)
            {
                m_versit = VObject.SerializeLines(fixedVCardLines);
            }
        }

        /// <summary>
        /// Converts a STICKYNOTE block into a VNOTE. The BEGIN line expands into VNOTE header
        /// lines, with the subject as SUMMARY and, when known, the creation time as CREATED and
        /// DTSTAMP. TEXT becomes BODY, and all other lines are copied.
        /// </summary>
        private void ConvertStickyNote()
        {
            //Modify according to https://docs.microsoft.com/en-us/openspecs/exchange_server_protocols/ms-asairs/6313e54d-d0e1-42c7-8b37-61bd7023a7f5
            var vnoteLines = VObject.ParseLines(m_versit);
            var fixedVnoteLines = new System.Collections.Generic.List<string>();
            foreach (string vnoteLine in vnoteLines)
            {
                if (vnoteLine.Equals("BEGIN:STICKYNOTE", System.StringComparison.OrdinalIgnoreCase))
                {
                    fixedVnoteLines.Add("BEGIN:VNOTE");
                    fixedVnoteLines.Add("VERSION:1.1");
                    fixedVnoteLines.Add("CLASS:PUBLIC");
                    // SUMMARY is required by https://docs.microsoft.com/en-us/openspecs/exchange_server_protocols/ms-asairs/6313e54d-d0e1-42c7-8b37-61bd7023a7f5
                    // however first line of classic sticky made by Outlook app contains Subject line and then the content after empty line
                    fixedVnoteLines.Add("SUMMARY:" + Subject);
                    if (DateTimeCreated.HasValue)
                    {
                        // The pattern writes the time as yyyyMMdd'T'HHmmss followed by a literal
                        // Z; this line does no time zone conversion.
                        string createDateTime = DateTimeCreated?.ToString("yyyyMMdd'T'HHmmss'Z'");
                        fixedVnoteLines.Add("CREATED:" + createDateTime);
                        fixedVnoteLines.Add("DTSTAMP:" + createDateTime);
                    }
                }
                else if (vnoteLine.Equals("END:STICKYNOTE", System.StringComparison.OrdinalIgnoreCase))
                {
                    fixedVnoteLines.Add("END:VNOTE");
                }
                else if (vnoteLine.StartsWith("TEXT:", System.StringComparison.OrdinalIgnoreCase))
                {
                    string fixedVnoteBody = vnoteLine.Substring("TEXT:".Length);
                    // The body holds the escaped sequence backslash-n, so the subject line is
                    // matched literally as Subject plus "\n". For example, subject "Shop" and
                    // TEXT:Shop\nmilk give BODY:milk.
                    string subjectLine = Subject + "\\n";
                    if (fixedVnoteBody.StartsWith(subjectLine))
                    {
                        fixedVnoteBody = fixedVnoteBody.Substring(subjectLine.Length);
                    }
                    fixedVnoteLines.Add("BODY:" + fixedVnoteBody);
                }
                else
                {
                    fixedVnoteLines.Add(vnoteLine);
                }
            }
            // The lines are rejoined with CRLF directly rather than through VObject serialization.
            m_versit = string.Join("\r\n", fixedVnoteLines);
        }

        /// <summary>
        /// For a vCard marked X-DL:TRUE, collects the members, switches the class to IPM.DistList,
        /// fixes the hash and then clears the versit text. Contacts that are not lists return
        /// unchanged.
        /// </summary>
        void ConvertIfDistribList()
	// Fix distribution list (DL) editation from (OL) Kerio groupware export to ZaltaVex
	{
		string[] vcLines = VObject.ParseLinesToArray(this.m_versit);

		// Array.Find returns null when no line matches, so X-DL:TRUE in any letter case marks a
		// list.
		bool isDL = (Array.Find(vcLines, match: (lineStr) => lineStr.Equals("X-DL:TRUE", StringComparison.OrdinalIgnoreCase)) != null);
		if (!isDL)
			{
			// Not a Distribution list
			return;
			}
		this.m_log.WriteLog(ZaltavexUtils.Log.LogLevel.INFO, "Bending groupware item to ZaltaVex Distribution List. Versit: " + this.m_versit);
			// Distribution list (DL) need to be converted to a structure
			//	described at http://msdn.microsoft.com/en-us/library/microsoft.exchange.webservices.data.emailaddressdictionary.aspx

            this.Members = new GroupMemberCollection();
            // We're not contatc containing lists of distribution list items
            this.m_itemClass = "IPM.DistList";
			// name and email gather the NAME and EMAIL values of the current X-DL-ITEM block.
			string name = null, email = null;
			var insideItem = false;
			foreach (var line in vcLines)
			{
				// Outside a block, lines are skipped until BEGIN:X-DL-ITEM; the BEGIN line itself
				// is consumed here.
				if (insideItem == false)
				{
					insideItem = line.Equals("BEGIN:X-DL-ITEM", StringComparison.OrdinalIgnoreCase);
					continue;
				}
					// inside X-DL-ITEM
				if (line.Equals("END:X-DL-ITEM", StringComparison.OrdinalIgnoreCase))
				{
					insideItem = false;
				// A block without EMAIL adds no member, and its name is not cleared, so it can
				// carry into the next block.
				if (!string.IsNullOrEmpty(email))
					{
						if (string.IsNullOrEmpty(name))
						{
							this.m_log.WriteLog(ZaltavexUtils.Log.LogLevel.INFO, "Adding MEMBER:" + email);
                            this.Members.Add(new GroupMember(email));
						}
						else
						{
                            this.m_log.WriteLog(ZaltavexUtils.Log.LogLevel.INFO, "Adding MEMBER;CN=" + name + ":" + email);
                            this.Members.Add(new GroupMember(name, email));
                        }
                        name = null;
					email = null;
					}
					continue;
				}
				// Only lines with exactly one colon count, so a value containing ':' or a line
				// with parameters such as EMAIL;TYPE=... is ignored.
				string[] vcParts = line.Split(':');
				if (vcParts.Length == 2)
				{
					if (vcParts[0].Equals("NAME", StringComparison.OrdinalIgnoreCase))
					{
						name = vcParts[1];
					}
					else if (vcParts[0].Equals("EMAIL", StringComparison.OrdinalIgnoreCase))
					{
						email = vcParts[1];
					}
				}
			}

			// The hash is taken while the text still exists, because GetHash reads it through
			// GetVersit, which throws once the text is null.
			this.m_hash = this.GetHash();            
		this.m_versit = null;
	}
    }
}
