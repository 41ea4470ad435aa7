/*
 * Rebuilds an item's MIME content as versit text: ORGANIZER lines that hold MAILTO:IMCEAEX-
 * addresses are rewritten, and attachments are written inline as Base64 ATTACH lines. GetVersit
 * splits the MIME text with VObject.ParseLines, walks the lines and re-folds each output line
 * ending in CRLF. Attachments come from one enumerator: each original ATTACH line is replaced by
 * the next attachment, and at the first END line matching the opening BEGIN all remaining
 * attachments are written first. SkipItem never skips an item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zaltavex.ExchangeMigratorLib.Utils;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using static Zaltavex.ExchangeMigratorLib.Utils.VObject;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    public class ExVersitItem : ExItem, IVersitItem
    {
        public ExVersitItem(Item item)
            : base(item)
        {
        }

        public string GetVersit()
        {
            List<string> versitLines = VObject.ParseLines(System.Text.Encoding.UTF8.GetString(m_item.MimeContent.Content));

            string versitStr = string.Empty;

            IEnumerator<IAttachment> attachmentE = Attachments.GetEnumerator();

            // The closing line is derived from the first line, so "BEGIN:VCALENDAR" gives
            // "END:VCALENDAR"; empty content gives null, which no line equals.
            string endLine = versitLines.Count > 0 ? versitLines[0].Replace("BEGIN", "END") : null;
            bool endLineFound = false;

            foreach (var line in versitLines)
            {
                var parsedLine = ParseLine(line);

                if (null != parsedLine)
                {
                    // ORGANIZER lines are written by FixInvalidEmails and skip the rest of the
                    // loop, so they are never checked as the end line or as ATTACH.
                    if (FixInvalidEmails(ref versitStr, parsedLine))
                    {
                        continue;
                    }
                }
                else
                {
                    m_log.WriteLog(LogLevel.debug, "Failed to parse event line: " + line);
                }

                // Leftover attachments are written just before the first matching end line, so
                // they land inside the outer object; later equal lines do not write them again.
                if (endLineFound == false && line.Equals(endLine, StringComparison.OrdinalIgnoreCase))
                {
                    while (AddOneAttachment(ref versitStr, attachmentE)) { }

                    endLineFound = true;
                }

                // An original ATTACH line is never copied; it is replaced by the next attachment
                // from the enumerator, or dropped when none remain.
                if (false == line.StartsWith("ATTACH", StringComparison.OrdinalIgnoreCase))
                {
                    versitStr += VObject.FoldLine(line) + "\r\n";
                }
                else
                {
                    AddOneAttachment(ref versitStr, attachmentE);
                }
            }

            attachmentE.Reset();

            return versitStr;
        }

        public bool SkipItem(out string statusMsg)
        {
            statusMsg = string.Empty;
            return false;
        }

        /// <summary>
        /// Loads the next attachment and appends it as one line without FoldLine, so the Base64
        /// body stays unfolded. It returns false once the enumerator is exhausted, which ends the
        /// draining loop in GetVersit.
        /// </summary>
        private bool AddOneAttachment(ref string versitStr, IEnumerator<IAttachment> attachmentE)
        {
            if (attachmentE.MoveNext())
            {
                attachmentE.Current.Load();
                versitStr += "ATTACH;X-FILENAME=" + attachmentE.Current.Name + ";FMTTYPE=" + attachmentE.Current.MediaType +
                ";ENCODING=BASE64;VALUE=BINARY:" + attachmentE.Current.Base64Body + "\r\n";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only values starting with MAILTO:IMCEAEX- (any case) count as invalid.
        /// </summary>
        private bool IsValidMail(string mail)
        {
            return !mail.StartsWith("MAILTO:IMCEAEX-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A parse exception is logged at debug and turned into null, so GetVersit still copies
        /// that line unchanged.
        /// </summary>
        private Line ParseLine(string line)
        {
            try
            {
                return VObject.ParseLine(line);
            }
            catch(Exception e)
            {
                m_log.WriteLog(LogLevel.debug, "Parsing of event line failed with exception: " + e.ToString());
            }

            return null;
        }

        private bool FixInvalidEmails(ref string versitStr, Line parsedLine)
        {
            if (parsedLine.name.Equals("ORGANIZER", StringComparison.OrdinalIgnoreCase))
            {
                string versitFixedLine = parsedLine.name;

                // paramNames and paramValues are read as parallel lists indexed together.
                for (int i = 0; i < parsedLine.paramNames.Count; i++)
                {
                    var paramName = parsedLine.paramNames[i].Value;
                    var paramValue = parsedLine.paramValues[i].Value;

                    if (paramName.Equals("SENT-BY", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!IsValidMail(paramValue))
                        {
                            m_log.WriteLog(LogLevel.warning, "Removing invalid SENT-BY value from item " + m_item.Id + ": " + paramValue);
                            continue;
                        }

                        versitFixedLine += ";" + paramName + "=\"" + paramValue + "\"";
                        continue;
                    }

                    versitFixedLine += ";" + paramName + "=" + VObject.GetParamValue(paramValue);
                }

                if(!IsValidMail(parsedLine.value))
                {
                    int domainIndex = parsedLine.value.IndexOf('@');

                    string domain = "@nodomain.found";
                    if (domainIndex != -1)
                    {
                        domain = parsedLine.value.Substring(domainIndex);
                    }

                    m_log.WriteLog(LogLevel.debug, "Replacing invalid value in ORGANIZER of item " + m_item.Id + " with \"nonexistent" + domain + "\": " + parsedLine.value);

                    versitFixedLine += ":MAILTO:nonexistent" + domain;
                }
                else
                {
                    versitFixedLine += ":" + parsedLine.value;
                }

                versitStr += VObject.FoldLine(versitFixedLine) + "\r\n";

                return true;
            }

            return false;
        }
    }
}
