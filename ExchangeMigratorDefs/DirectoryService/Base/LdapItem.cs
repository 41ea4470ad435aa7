/*
 * Base for directory entries that turns raw Exchange attribute text into two recipient
 * classifications. A derived class passes the attribute string to one of the protected Determine
 * methods. That method parses it as a decimal long, maps recognised values to an enum member and
 * stores the result in a protected field, which the public properties read. Each method first
 * resets its field to MailboxUser, so an unparsable or unlisted value, including a null or empty
 * string, leaves MailboxUser in place.
 */
namespace Zaltavex.ExchangeMigratorDefs.DirectoryService.Base
{
    #region namespaces



    #endregion


    /// <summary>
    /// Generic LDAP Item
    /// </summary>
    public abstract class LdapItem
    {
        #region types
        
        /// <summary>
        /// Contains values for msExchRecipientDisplayType
        /// </summary>
        public enum ExchangeRecipientDisplayType
        {
            /// <summary>
            /// These members are this class's own codes, not the raw attribute values:
            /// DetermineExchangeRecipientDisplayType translates raw 7 to Room and raw 8 to
            /// Equipment.
            /// </summary>
            MailboxUser = 0,
            Room = 0x1,
            Equipment = 0x2
        }


        /// <summary>
        /// Contains values for msExchRecipientTypeDetails
        /// </summary>
        public enum ExchangeRecipientType
        {
            /// <summary>
            /// Each member's value equals the raw number it is mapped from, so
            /// DetermineExchangeRecipientType stores the member with the same value as the parsed
            /// number. The members are single bits, but the parser only accepts exact single listed
            /// values.
            /// </summary>
            MailboxUser = 0x01,
            Linked = 0x02,
            Shared = 0x04,
            Exchange2003Legacy = 0x08,
            Room = 0x10,
            Equipment = 0x20,
            MailContact = 0x40,
            MailUser = 0x80,
            MailUniversal = 0x100,
            MailnonUniversalGroup = 0x200,
            MailUniversalSecurityGroup = 0x400,
            DynamicDistributionGroup = 0x800,
            MailEnabledPublicFolder = 0x1000,
            SystemAttendantMailbox = 0x2000,
            MailboxDatabaseMailbox = 0x4000,
            AcrossForestMailContact = 0x8000,
            User = 0x00010000,
            Contact = 0x00020000,
            UniversalDistributionGroup = 0x00040000,
            UniversalSecurityGroup = 0x00080000,
            NonUniversalGroup = 0x00100000,
            DisabledUser = 0x00200000,
            MicrosoftExchange1 = 0x00400000,
            MicrosoftExchange2 = 0x00800000,
            DiscoverySearchMailbox = 0x20000000
        }
        #endregion


        #region Fields


        /// <summary>
        /// Exchange type of recipient
        /// </summary>
        protected ExchangeRecipientType m_exchangeRecipientType;
        /// <summary>
        /// Exchage type of recipient display type
        /// </summary>
        protected ExchangeRecipientDisplayType m_exchangeRecipientDisplayType;
        #endregion



        #region Properties
        /// <summary>
        /// Reports whatever the last DetermineExchangeRecipientType call stored. LdapDomain,
        /// LdapGroup and LdapUser never call it, so for them the field keeps its default 0, which
        /// is not a named ExchangeRecipientType member.
        /// </summary>
        public ExchangeRecipientType RecipientType { get { return m_exchangeRecipientType; } }
        /// <summary>
        /// Reads MailboxUser even before any Determine call, because that member has the value 0.
        /// </summary>
        public ExchangeRecipientDisplayType RecipientDisplayType { get { return m_exchangeRecipientDisplayType; } }
        #endregion


        #region methods
        /// <summary>
        /// Parses the text as a decimal long: "7" stores Room and "8" stores Equipment. Hex text
        /// such as "0x7" fails long.TryParse and leaves MailboxUser.
        /// </summary>
        protected void DetermineExchangeRecipientDisplayType(string attribute)
        {
            // Reset first so a later call with a bad value does not keep the previous result.
            m_exchangeRecipientDisplayType = ExchangeRecipientDisplayType.MailboxUser;
            long value;
            if (!string.IsNullOrEmpty(attribute) && long.TryParse(attribute, out value))
            {
                switch (value)
                {
                    case 0x00000007L:
                        m_exchangeRecipientDisplayType = ExchangeRecipientDisplayType.Room;
                        break;
                    case 0x00000008L:
                        m_exchangeRecipientDisplayType = ExchangeRecipientDisplayType.Equipment;
                        break;
                    // Maps this value explicitly; it yields the same MailboxUser the reset already
                    // set.
                    case 0x40000000L:
                        m_exchangeRecipientDisplayType = ExchangeRecipientDisplayType.MailboxUser;
                        break;
                    // Any other parsed number keeps the MailboxUser set above.
                    default:
                        break;
                }
            }
        }


        /// <summary>
        /// Accepts exactly one listed value. For example, "16" is 0x10 and gives Room, while "17"
        /// (0x11, the Room bit plus the MailboxUser bit) matches no case and leaves MailboxUser.
        /// </summary>
        protected void DetermineExchangeRecipientType(string attribute)
        {
            // Reset before parsing so null, empty, non-numeric or unmatched input all end as
            // MailboxUser.
            m_exchangeRecipientType = ExchangeRecipientType.MailboxUser;
            long value;
            if (!string.IsNullOrEmpty(attribute) && long.TryParse(attribute, out value))
            {
                switch (value)
                {
                    case 0x00000001L:
                        m_exchangeRecipientType = ExchangeRecipientType.MailboxUser;
                        break;
                    case 0x00000004L:
                        m_exchangeRecipientType = ExchangeRecipientType.Shared;
                        break;
                    case 0x00000002L:
                        m_exchangeRecipientType = ExchangeRecipientType.Linked;
                        break;
                    case 0x00000008L:
                        m_exchangeRecipientType = ExchangeRecipientType.Exchange2003Legacy;
                        break;
                    case 0x00000010L:
                        m_exchangeRecipientType = ExchangeRecipientType.Room;
                        break;
                    case 0x00000020L:
                        m_exchangeRecipientType = ExchangeRecipientType.Equipment;
                        break;
                    case 0x00000040L:
                        m_exchangeRecipientType = ExchangeRecipientType.MailContact;
                        break;
                    case 0x00000080L:
                        m_exchangeRecipientType = ExchangeRecipientType.MailUser;
                        break;
                    case 0x00000100L:
                        m_exchangeRecipientType = ExchangeRecipientType.MailUniversal;
                        break;
                    case 0x00000200L:
                        m_exchangeRecipientType = ExchangeRecipientType.MailnonUniversalGroup;
                        break;
                    case 0x00000400L:
                        m_exchangeRecipientType = ExchangeRecipientType.MailUniversalSecurityGroup;
                        break;
                    case 0x00000800L:
                        m_exchangeRecipientType = ExchangeRecipientType.DynamicDistributionGroup;
                        break;
                    case 0x00001000L:
                        m_exchangeRecipientType = ExchangeRecipientType.MailEnabledPublicFolder;
                        break;
                    case 0x00002000L:
                        m_exchangeRecipientType = ExchangeRecipientType.SystemAttendantMailbox;
                        break;
                    case 0x00004000L:
                        m_exchangeRecipientType = ExchangeRecipientType.MailboxDatabaseMailbox;
                        break;
                    case 0x00008000L:
                        m_exchangeRecipientType = ExchangeRecipientType.AcrossForestMailContact;
                        break;
                    case 0x00010000L:
                        m_exchangeRecipientType = ExchangeRecipientType.User;
                        break;
                    case 0x00020000L:
                        m_exchangeRecipientType = ExchangeRecipientType.Contact;
                        break;
                    case 0x00040000L:
                        m_exchangeRecipientType = ExchangeRecipientType.UniversalDistributionGroup;
                        break;
                    case 0x00080000L:
                        m_exchangeRecipientType = ExchangeRecipientType.UniversalSecurityGroup;
                        break;
                    case 0x00100000L:
                        m_exchangeRecipientType = ExchangeRecipientType.NonUniversalGroup;
                        break;
                    case 0x00200000L:
                        m_exchangeRecipientType = ExchangeRecipientType.DisabledUser;
                        break;
                    case 0x00400000L:
                        m_exchangeRecipientType = ExchangeRecipientType.MicrosoftExchange1;
                        break;
                    case 0x00800000L:
                        m_exchangeRecipientType = ExchangeRecipientType.MicrosoftExchange2;
                        break;
                    case 0X20000000L:
                        m_exchangeRecipientType = ExchangeRecipientType.DiscoverySearchMailbox;
                        break;
                    // Combined bit values and numbers other than the listed ones fall through here
                    // and keep MailboxUser.
                    default:
                        break;
                }
            }
        }

        #endregion
    }
}
