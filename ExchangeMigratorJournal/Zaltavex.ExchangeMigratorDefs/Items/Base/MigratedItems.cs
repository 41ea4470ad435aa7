// MigratedItem is the newer name of ItemBase (ExchangeMigratorDefs) and derives from it; the model lives in the journal assembly because
// MigratedItem.Id takes the EWS ConnectingIdType.
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Items.Enums;

namespace Zaltavex.ExchangeMigratorDefs.Items.Base
{
    /// <summary>
    /// A directory object found on the source and created on the target. The target address is the source address
    /// unless a target name is given (a local part on the source domain, or a whole address).
    /// </summary>
    public abstract class MigratedItem : ItemBase
    {
        private readonly string m_targetName;

        protected MigratedItem(string sid, string principalName, string smtpAddress, string targetName, MigratedItemType type,
            string name, string description, Dictionary<string, string> properties)
            : base(sid, principalName, smtpAddress ?? string.Empty, type)
        {
            m_targetName = targetName;
            Name = name;
            Description = description;
            // Properties is never null; a null argument gives an empty dictionary.
            Properties = properties ?? new Dictionary<string, string>();
        }

        public override string TargetAddress
        {
            get
            {
                // No target name means the source address is kept.
                if (string.IsNullOrEmpty(m_targetName))
                {
                    return SourceAddress;
                }
                // A name without "@" is a local part on the source domain: "sales" with
                // SourceDomain D gives "sales@D"; a name with "@" is used whole.
                return m_targetName.Contains("@") ? m_targetName : m_targetName + "@" + SourceDomain;
            }
        }

        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// The source's own properties of the object (e.g. ZaltaVex u_*, g_*, r_* values).
        /// </summary>
        public Dictionary<string, string> Properties { get; }

        /// <summary>
        /// The journal of this object is dropped before it is migrated, so everything is migrated again.
        /// </summary>
        public bool ForcedInitialMigration { get; set; }

        public string Signature { get; set; }
        public string WebmailSettings { get; set; }
        public string FilterDat { get; set; }
        public string FolderMapping { get; set; }
        public string RssMapping { get; set; }

        /// <summary>
        /// The identifier Exchange impersonation uses for this object.
        /// </summary>
        public string Id(ConnectingIdType idType)
        {
            // SID and PrincipalName give those identifiers; any other type, SmtpAddress included,
            // gives SourceAddress.
            switch (idType)
            {
                case ConnectingIdType.SID:
                    return SourceSID;
                case ConnectingIdType.PrincipalName:
                    return SourcePrincipalName;
                default:
                    return SourceAddress;
            }
        }

        /// <summary>
        /// Defaults to the enum name of Type; subclasses may give another.
        /// </summary>
        public virtual string TypeName()
        {
            return Type.ToString();
        }
    }
}

namespace Zaltavex.ExchangeMigratorDefs.Items
{
    using Zaltavex.ExchangeMigratorDefs.Enums;
    using Zaltavex.ExchangeMigratorDefs.Items.Base;
    using Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex;

    public class MigratedUser : MigratedItem
    {
        public MigratedUser(string sid, string principalName, string targetName, List<string> emails, string name, string description,
            Dictionary<string, string> properties)
            : base(sid, principalName, emails != null && emails.Count > 0 ? emails[0] : null, targetName, MigratedItemType.User, name, description, properties)
        {
            Aliases = emails ?? new List<string>();
        }

        public List<string> Aliases { get; }
        public bool CreateRemoteAddress { get; set; }
        public string RemoteAddress { get; set; }
        public int AuthMode { get; set; }
        public string AuthModeValue { get; set; }
        public string Password { get; set; }
        public string CompanyContactId { get; set; }

        /// <summary>
        /// The source's special folders by folder id (filled when the user's folders are bound).
        /// </summary>
        public Dictionary<string, ZaltaVexFolderType> FolderTypeMap { get; } = new Dictionary<string, ZaltaVexFolderType>();
        public ZaltaVexContentFilter ContentFilter { get; set; }
        public AutoResponderConfig AutoResponder { get; set; }
    }

    public class MigratedMailingList : MigratedItem
    {
        /// <summary>
        /// The address comes before the principal name here but after it in the base constructor;
        /// the call passes them in the base's order.
        /// </summary>
        public MigratedMailingList(string sid, string smtpAddress, string principalName, List<string> members, Dictionary<string, string> properties)
            : base(sid, principalName, smtpAddress, null, MigratedItemType.MailingList, null, null, properties)
        {
            // Members is never null.
            Members = members ?? new List<string>();
        }

        public List<string> Members { get; }
    }

    public class MigratedGroup : MigratedItem
    {
        /// <summary>
        /// The address also serves as SID and principal name, so Id gives the address for every
        /// ConnectingIdType.
        /// </summary>
        public MigratedGroup(string smtpAddress, string targetName, List<string> aliases, string name, string description, Dictionary<string, string> properties)
            : base(smtpAddress, smtpAddress, smtpAddress, targetName, MigratedItemType.UserGroup, name, description, properties)
        {
            Aliases = aliases ?? new List<string>();
        }

        public List<string> Aliases { get; }
    }

    public class MigratedResource : MigratedItem
    {
        public MigratedResource(string sid, string principalName, string targetName, string smtpAddress, MigratedItemType type, Dictionary<string, string> properties)
            : base(sid, principalName, smtpAddress, targetName, type, null, null, properties)
        {
        }
    }

    public class MigratedStaticRoute : MigratedItem
    {
        /// <summary>
        /// The address also serves as the SID.
        /// </summary>
        public MigratedStaticRoute(string smtpAddress, string principalName, string targetName, string saveTo, string name, Dictionary<string, string> properties)
            : base(smtpAddress, principalName, smtpAddress, targetName, MigratedItemType.StaticRoute, name, null, properties)
        {
            SaveTo = saveTo;
        }

        /// <summary>
        /// The address the route delivers to.
        /// </summary>
        public string SaveTo { get; }
    }

    /// <summary>
    /// A public-folder tree migrated into the target account name@domain, read from the source mailbox address.
    /// </summary>
    public class MigratedPublicFolder : MigratedItem
    {
        public MigratedPublicFolder(string name, string domain, string smtpAddress, object rootFolder, Dictionary<string, string> properties)
            : base(smtpAddress, smtpAddress, smtpAddress, name + "@" + domain, MigratedItemType.PublicFolder, name, null, properties)
        {
            RootFolder = rootFolder;
        }

        /// <summary>
        /// The source folder (an IFolder) the tree starts at; null for the whole public-folder store.
        /// </summary>
        public object RootFolder { get; }
    }

    /// <summary>
    /// A source domain with the objects found in it and those selected for migration.
    /// </summary>
    public class MigratedDomain
    {
        public MigratedDomain(string name, string description, Dictionary<string, string> properties)
        {
            Name = name;
            Description = description;
            // Properties is never null.
            Properties = properties ?? new Dictionary<string, string>();
        }

        public string Name { get; }
        public string Description { get; }
        public Dictionary<string, string> Properties { get; }
        public List<MigratedItem> Items { get; } = new List<MigratedItem>();
        public List<MigratedItem> SelectedItems { get; } = new List<MigratedItem>();
        public string FilterDat { get; set; }
        public string RosterDat { get; set; }

        /// <summary>
        /// The domain's directory service (LDAP) configuration to write on the target; null when there is none.
        /// </summary>
        public DirectoryService Service { get; set; }

        public class DirectoryService
        {
            public bool Enabled { get; set; }
            public string Host { get; set; }
            public bool UseTls { get; set; }
            public string BackupHost { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string DomainName { get; set; }
            public bool UseDomainName { get; set; }
            public string UserFilter { get; set; }
            public string GroupFilter { get; set; }
        }
    }
}
