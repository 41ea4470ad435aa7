using Zaltavex.ExchangeMigratorDefs.Items.Enums;

namespace Zaltavex.ExchangeMigratorDefs.Items.Base
{
    #region namespaces



    #endregion


    /// <summary>
    /// Represents general item of the class
    /// </summary>
    public abstract class ItemBase
    {
        #region Fields

        /// <summary>
        /// smptAddress of the item
        /// </summary>
        private string m_smtpAddress;

        /// <summary>
        /// external / upn address of the item
        /// </summary>
        private string m_principalAddress;

        /// <summary>
        /// sid id of the item
        /// </summary>
        private string m_sid;

        /// <summary>
        /// item type
        /// </summary>
        private MigratedItemType m_type;


        #endregion


        #region Properties

        /// <summary>
        /// type of migrated item
        /// </summary>
        public virtual MigratedItemType Type
        {
            // Fixed at construction.
            get { return m_type; }
        }
        /// <summary>
        /// gets target adress of the item
        /// </summary>
        public virtual string TargetAddress
        {
            get
            {
                // The base returns the source SMTP address, so target and source are equal unless
                // a subclass overrides this.
                return m_smtpAddress;
            }
        }

        /// <summary>
        /// gets target username (as part of the TargetAddress) of the item
        /// </summary>
        public virtual string TargetUsername
        {
            get 
            {
                string[] parts = TargetAddress.Split(new char[] { '@' });
                string name = string.Empty;
                if (parts.Length > 0)
                {
                    name = parts[0];
                }
                return name; 
            }
        }

        /// <summary>
        /// gets target domain (as part of the TargetAddress) of the item
        /// </summary>
        public virtual string TargetDomain
        {
            // "a@b@c" gives "b", since parts after the second are ignored. With no '@' the result
            // is empty.
            get { string[] parts = TargetAddress.Split(new char[] { '@' });
                string domain = string.Empty;
                if (parts.Length > 1)
                {
                    domain = parts[1];
                }
                return domain; }
        }

        /// <summary>
        /// returns source username
        /// </summary>
        public virtual string SourceUsername
        {
            get
            {
                // Reads the field directly, so an override of TargetAddress or SourceAddress does
                // not change the result.
                string[] parts = m_smtpAddress.Split(new char[] { '@' });
                string name = string.Empty;
                if (parts.Length > 0)
                {
                    name = parts[0];
                }
                return name;
            }
        }

        /// <summary>
        /// gets source adress of the item
        /// </summary>
        public virtual string SourceAddress
        {
            get
            {
                return m_smtpAddress;
            }
        }


        /// <summary>
        /// gets principal name
        /// </summary>
        public virtual string SourcePrincipalName
        {
            get
            {
                return m_principalAddress;
            }
        }


        /// <summary>
        /// gets sid
        /// </summary>
        public virtual string SourceSID
        {
            get
            {
                return m_sid;
            }
        }

        /// <summary>
        /// gets source domain (as part of the SourceAddress) of the item
        /// </summary>
        public virtual string SourceDomain
        {
            get 
            {
                // Same split as TargetDomain, but on the field itself.
                string[] parts = m_smtpAddress.Split(new char[] { '@' });
                string domain = string.Empty;
                if (parts.Length > 1)
                {
                    domain = parts[1];
                }
                return domain; 
            }
        }
        #endregion


        #region ctor/dtor


        /// <summary>
        /// Nothing is validated. A null smtpAddress makes the name and domain getters throw.
        /// </summary>
        public ItemBase(string sid, string principalName, string smtpAddress, MigratedItemType type)
        {
            m_smtpAddress = smtpAddress;
            m_principalAddress = principalName;
            m_sid = sid;
            m_type = type;
        }
        #endregion
    }
}
