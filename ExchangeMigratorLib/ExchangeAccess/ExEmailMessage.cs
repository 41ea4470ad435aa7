/*
 * Wraps an Exchange email message, exposing its state as IMAP-style flag strings and gathering
 * selected named MAPI properties into a Properties dictionary. ImapFlags is rebuilt on every read
 * from the read and draft states, the follow-up flag status and the categories, and each category
 * is encoded by EncodeFlag. Properties stays empty until InitProperties runs, and it must run only
 * once because Dictionary.Add throws on a repeated key.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Enums;
using System.Collections.Generic;
using System.Text;
using System;
using static Zaltavex.ExchangeMigratorLib.Utils.VObject;
using System.Linq;
using Zaltavex.ExchangeMigratorLib.Utils;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    public class ExEmailMessage : ExItem, IEmailMessage
    {
        private Microsoft.Exchange.WebServices.Data.EmailMessage m_message;

        /// <summary>
        /// InitProperties matches these ids against each extended property's Id, and the
        /// definitions below pair the same ids with a property-set GUID and a MAPI type.
        /// </summary>
        const int CommonStartId = 0x8516;
        const int CommonEndId = 0x8517;
        const int CompaniesId = 0x8539;

        const int LogTypeId = 0x8700;
        const int LogDurationId = 0x8707;

        /// <summary>
        /// InitProperties matches loaded properties by numeric Id only, not by property-set GUID.
        /// </summary>
        public static ExtendedPropertyDefinition PidLidCommonStart = new ExtendedPropertyDefinition(new Guid("00062008-0000-0000-C000-000000000046"), CommonStartId, MapiPropertyType.SystemTime);
        public static ExtendedPropertyDefinition PidLidCommonEnd = new ExtendedPropertyDefinition(new Guid("00062008-0000-0000-C000-000000000046"), CommonEndId, MapiPropertyType.SystemTime);
        public static ExtendedPropertyDefinition PidLidCompanies = new ExtendedPropertyDefinition(new Guid("00062008-0000-0000-C000-000000000046"), CompaniesId, MapiPropertyType.StringArray);

        public static ExtendedPropertyDefinition PidLidLogType = new ExtendedPropertyDefinition(new Guid("0006200A-0000-0000-C000-000000000046"), LogTypeId, MapiPropertyType.String);
        public static ExtendedPropertyDefinition PidLidLogDuration = new ExtendedPropertyDefinition(new Guid("0006200A-0000-0000-C000-000000000046"), LogDurationId, MapiPropertyType.Integer);

        public ExEmailMessage(EmailMessage message) : base(message)
        {
            m_message = message;
        }

        public List<string> ImapFlags
        {
            get
            {
                List<string> result = new List<string>();
                if (m_message.IsRead)
                {
                    result.Add("\\Seen");
                }
                if (m_message.IsDraft)
                {
                    result.Add("\\Draft");
                }
                // Complete adds both \Flagged and $Completed; NotFlagged and any other status add
                // nothing.
                switch (m_message.Flag.FlagStatus)
                {
                    case ItemFlagStatus.Flagged:
                        result.Add("\\Flagged");
                        break;
                    case ItemFlagStatus.Complete:
                        result.Add("\\Flagged");
                        result.Add("$Completed");
                        break;
                    case ItemFlagStatus.NotFlagged:
                        // Nothing.
                        break;
                    default:
                        break;
                }
                // Categories become flag keywords through EncodeFlag, so a category "Red Tag"
                // yields "Red+Tag".
                foreach (string category in m_message.Categories)
                {
                    result.Add(EncodeFlag(category));
                }
                return result;
            }
        }

        public bool IsRead => m_message.IsRead;

        public Dictionary<PropertyType, object> Properties { get; } = new Dictionary<PropertyType, object>();

        public void InitProperties()
        {
            foreach (ExtendedProperty prop in m_message.ExtendedProperties)
            {
                // Properties defined by name instead of numeric id have no Id value and are
                // skipped.
                if (!prop.PropertyDefinition.Id.HasValue) continue;
                switch (prop.PropertyDefinition.Id.Value)
                {
                    case CommonStartId:
                        Properties.Add(PropertyType.CommonStart, prop.Value);
                        break;
                    case CommonEndId:
                        Properties.Add(PropertyType.CommonEnd, prop.Value);
                        break;
                    case CompaniesId:
                        // The companies property is stored under the Categories key.
                        Properties.Add(PropertyType.Categories, prop.Value);
                        break;
                    case LogTypeId:
                        Properties.Add(PropertyType.LogType, prop.Value);
                        break;
                    case LogDurationId:
                        Properties.Add(PropertyType.LogDuration, prop.Value);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Works on the UTF-8 bytes of the flag. Bytes 33 to 127, except '+' and the apostrophe,
        /// are copied as is, and a space becomes '+'. Every other byte becomes an apostrophe
        /// followed by unpadded uppercase hex. For example "a+b" becomes "a'2Bb", and a newline
        /// byte becomes "'A".
        /// </summary>
        public static string EncodeFlag(string flag)
        {
            StringBuilder sb = new StringBuilder();

            Byte[] flagBytes = Encoding.UTF8.GetBytes(flag);
            foreach (byte octet in flagBytes)
            {
                if ((octet > 32) && (octet < 128) && (octet != '+') && (octet != '\''))
                    sb.Append(Convert.ToChar(octet));
                else if (octet == 32)
                    sb.Append("+");
                else
                {
                    sb.Append("'");
                    sb.Append(octet.ToString("X")); //convert byte to Hex
                }
            }

            return sb.ToString();
        }

    }

}
