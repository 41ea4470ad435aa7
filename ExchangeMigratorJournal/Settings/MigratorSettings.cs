/*
 * Holds the settings of one run as a single shared object. Load deserializes an XML file with
 * XmlSerializer and swaps it into Instance. XmlSerializer builds the object through its
 * parameterless constructor, so every property initializer acts as the default for an element the
 * file leaves out. Properties marked XmlIgnore, including the runtime dictionaries, are never read
 * from the file and start empty on each Load. Because Load replaces the whole object, anything the
 * finders put into the old Instance's collections is dropped, so Load has to run before they fill
 * them. The helper methods turn the stored values into a date filter, credential objects and a
 * groupware context.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Context;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Enums;

namespace Zaltavex.ExchangeMigratorJournal.Settings
{
    /// <summary>
    /// The settings of a run, read from a plain XML file (root element MigratorSettings, one element per stored property).
    /// The runtime collections (FoundDomains and the lists the finders fill) are not stored.
    /// </summary>
    [XmlRoot("MigratorSettings")]
    public class MigratorSettings
    {
        /// <summary>
        /// Before any Load, callers see a default-constructed object holding only the initializer
        /// values. The private setter means only Load can replace it.
        /// </summary>
        public static MigratorSettings Instance { get; private set; } = new MigratorSettings();

        /// <summary>
        /// Reads the settings file into Instance; a missing or malformed file gives an exception that names the file and the fault.
        /// </summary>
        public static void Load(string fileName)
        {
            // Checking first turns a missing path into a FileNotFoundException that carries the
            // file name, before any XmlReader is opened.
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("Settings file not found: " + fileName, fileName);
            }
            try
            {
                using (var reader = XmlReader.Create(fileName))
                {
                    // Instance is assigned only after deserialization finishes, so a file that
                    // fails to parse leaves the previous settings in place.
                    Instance = (MigratorSettings)new XmlSerializer(typeof(MigratorSettings)).Deserialize(reader);
                }
            }
            catch (InvalidOperationException ex)
            {
                // XmlSerializer reports parse errors and exceptions thrown by property setters as
                // an InvalidOperationException. Its own message gives the position in the
                // document, and the inner exception gives the cause, so the cause is appended when
                // there is one. Without an inner exception the same message appears twice.
                string reason = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                throw new InvalidDataException("Settings file " + fileName + " is malformed: " + ex.Message + " " + reason, ex);
            }
        }

        // general
        [XmlIgnore]
        public MigrationSourceType MigrationSource { get; set; } = MigrationSourceType.Exchange;
        /// <summary>MigrationSource as stored in the file (by name: the enum has alias names, which XmlSerializer does not take).</summary>
        [XmlElement("MigrationSource")]
        public string MigrationSourceName
        {
            get { return MigrationSource.ToString(); }
            // Parsing ignores case, so "exchange" is accepted. A numeric string is also accepted,
            // because Enum.Parse takes numbers. An unknown name makes Enum.Parse throw inside
            // deserialization, which Load then reports as a malformed file.
            set { MigrationSource = (MigrationSourceType)Enum.Parse(typeof(MigrationSourceType), value, true); }
        }
        /// <summary>0 = everything, 1 = skip groupware folders, 2 = skip mail folders.</summary>
        public int MigrationScope { get; set; }
        /// <summary>The journal folder; a relative path is taken from the settings file's folder.</summary>
        public string JournalPath { get; set; } = "Journal";
        /// <summary>
        /// The int settings below take their initializer value only when the element is absent. An
        /// element that is present but empty or non-numeric makes deserialization fail.
        /// </summary>
        public int ItemQueueLength { get; set; } = 100;
        /// <summary>MiB.</summary>
        public int MessageSizeLimit { get; set; } = 100;
        /// <summary>Milliseconds.</summary>
        public int IoTimeout { get; set; } = 100000;
        public int MaxFoldersInView { get; set; } = 1000;
        /// <summary>
        /// Each date bound is used only when its Use flag is true (see SkipByDate). DateFrom and
        /// DateTo default to DateTime.MinValue when the file does not set them.
        /// </summary>
        public bool UseDateFrom { get; set; }
        public DateTime DateFrom { get; set; }
        public bool UseDateTo { get; set; }
        public DateTime DateTo { get; set; }
        public bool MigrateDeletedItems { get; set; }
        /// <summary>
        /// True by default, so an XML file that omits this element still retries failed items.
        /// </summary>
        public bool MigrateFailedItemsOnceAgain { get; set; } = true;
        /// <summary>The selected objects are migrated from scratch: the journal forgets them first.</summary>
        public bool ForcedInitialMigration { get; set; }
        public bool MigrateExchangeInboxRules { get; set; } = true;
        public bool IncludeDeletedGroupware { get; set; }
        public bool IgnoreFolderHierarchySyncState { get; set; }
        public bool RecreateMissingFolders { get; set; }
        public bool SkipFolderPermissions { get; set; }
        public bool CreateEmptyDomains { get; set; }
        public bool CreateRemoteAddress { get; set; }
        public string RemoteAddressPrefix { get; set; }
        public bool ExportUserPasswords { get; set; }
        public bool ExportAdminPasswords { get; set; }
        public string ExportUserPasswordOrig { get; set; }
        public string ExportAdminPasswordOrig { get; set; }
        /// <summary>Seconds; read from the target.</summary>
        public int TargetTzShift { get; set; }

        // Exchange and Office 365
        public string ExchangeServerUrl { get; set; }
        public string ExchangeServerAdminUsername { get; set; }
        public string ExchangeServerAdminPassword { get; set; }
        /// <summary>
        /// Defaults to Exchange2013_SP1 when absent. GetGroupwareContext passes this same value on
        /// to the groupware context.
        /// </summary>
        public ExchangeVersion ExchangeServerVersion { get; set; } = ExchangeVersion.Exchange2013_SP1;
        /// <summary>
        /// With the default SmtpAddress, MigratedItem.Id returns the object's source SMTP address.
        /// SID and PrincipalName select the other two identifiers.
        /// </summary>
        public ConnectingIdType ExchangeServerImpersonificationType { get; set; } = ConnectingIdType.SmtpAddress;
        public bool ExchangeServerTrustCertificate { get; set; }
        public string ExchangeSourcePublicFoldersAddress { get; set; }
        public string PublicFoldersTargetDomain { get; set; }
        public PublicFoldersMigrationType PublicFoldersMigration { get; set; }
        public string Office365ClientId { get; set; }
        public string Office365ClientSecret { get; set; }
        public string Office365Tenant { get; set; }
        public string Office365ImpersonateEmail { get; set; }
        /// <summary>The Office 365 hosts the code names; a run against stand-ins points them at this machine.</summary>
        public string Office365GraphUrl { get; set; } = "https://graph.microsoft.com/v1.0";
        public string Office365AuthorityHost { get; set; } = "https://login.microsoftonline.com/";
        public string Office365EwsUrl { get; set; } = "https://outlook.office365.com/EWS/Exchange.asmx";

        // LDAP
        public string LdapLocation { get; set; }
        public string LdapStoredLocation { get; set; }
        public string LdapUsername { get; set; }
        public string LdapPassword { get; set; }
        public string LdapMailProperty { get; set; } = "mail";
        public string LdapNameProperty { get; set; } = "displayName";
        public string LdapAccountProperty { get; set; } = "sAMAccountName";
        public bool IsLdapAccountProperty { get; set; }
        /// <summary>
        /// Defaults to AuthenticationTypes.Secure from System.DirectoryServices. Other flag
        /// combinations can be written in the file by enum name.
        /// </summary>
        public AuthenticationTypes LdapAuthenticationTypes { get; set; } = AuthenticationTypes.Secure;

        // Kerio
        public string KerioHost { get; set; }
        public string ImapMasterPassword { get; set; }
        /// <summary>
        /// The Kerio IMAP defaults are port 993 with TLS. The ZaltaVex IMAP defaults below are 143
        /// without TLS.
        /// </summary>
        public int KerioImapPort { get; set; } = 993;
        public bool KerioImapUseTls { get; set; } = true;
        public bool KerioImapAlwaysTrust { get; set; }
        /// <summary>The Kerio Admin API (JSON-RPC at /admin/api/jsonrpc/) on KerioHost: port, TLS, administrator.</summary>
        public int KerioAdminPort { get; set; } = 4040;
        public bool KerioAdminUseTls { get; set; } = true;
        public string KerioAdminUsername { get; set; }
        public string KerioAdminPassword { get; set; }

        // ZaltaVex source
        public string ZaltavexSourceLocation { get; set; }
        public string ZaltavexSourceAdminUsername { get; set; }
        public string ZaltavexSourceAdminPassword { get; set; }
        /// <summary>
        /// Unlike the HTTP port, this is handed to Credentials unchanged, so 0 here stays 0 in the
        /// credentials.
        /// </summary>
        public int ZaltavexSourceImapPort { get; set; } = 143;
        public bool ZaltavexSourceImapUseTls { get; set; }
        public bool ZaltavexSourceImapAlwaysTrust { get; set; }
        /// <summary>0 = 443 with TLS, else 80.</summary>
        public int ZaltavexSourceHttpPort { get; set; }
        public bool ZaltavexSourceHttpUseTls { get; set; }
        /// <summary>
        /// Never read from the file, so it stays Windows (0) until code sets it at run time.
        /// </summary>
        [XmlIgnore]
        public ZaltaVexServerOs ZaltavexSourceOsType { get; set; }
        public string ZaltavexSourceMailPath { get; set; }
        public string ZaltavexSourceWebmailSettings { get; set; }
        public string ZaltavexSourceConfigPath { get; set; }
        public string ZaltavexSourceVersion { get; set; }
        public string ZaltavexSourceGlobalBackup { get; set; }
        public string ZaltavexSourceGwSuperUser { get; set; }
        public string ZaltavexSourceGwSuperPass { get; set; }

        // ZaltaVex target
        public string ZaltavexServerLocation { get; set; }
        public string ZaltavexServerAdminUsername { get; set; }
        public string ZaltavexServerAdminPassword { get; set; }
        public int ZaltavexServerImapPort { get; set; } = 143;
        public bool ZaltavexServerImapUseTls { get; set; }
        public bool ZaltavexServerImapAlwaysTrust { get; set; }
        /// <summary>0 = 443 with TLS, else 80.</summary>
        public int ZaltavexServerHttpPort { get; set; }
        public bool ZaltavexServerHttpUseTls { get; set; }
        public bool ZaltavexServerHttpPopulateEnable { get; set; }
        public int ZaltavexServerHttpPopulatePort { get; set; } = 443;
        public string ZaltavexServerPopulateLocation { get; set; }
        public string ZaltavexServerHttpPopulateSecret { get; set; }
        public string ZaltavexServerRetrievedMailPath { get; set; }
        /// <summary>
        /// Likewise XmlIgnore: it is Windows (0) after Load and is set only at run time.
        /// </summary>
        [XmlIgnore]
        public ZaltaVexServerOs ZaltavexServerOsType { get; set; }
        /// <summary>
        /// Defaults to "Archive" when the file does not name the archive folder.
        /// </summary>
        public string ZaltavexServerArchiveImapName { get; set; } = "Archive";
        public string ZaltavexServerArchivePath { get; set; }
        public string ZaltavexServerMailPath { get; set; }
        public string ZaltavexServerConfigPath { get; set; }
        public string ZaltavexServerVersion { get; set; }
        public string ZaltavexServerGwSuperUser { get; set; }
        public string ZaltavexServerGwSuperPass { get; set; }

        // runtime collections, filled by the finders and the engine
        [XmlIgnore]
        public Dictionary<string, MigratedDomain> FoundDomains { get; } = new Dictionary<string, MigratedDomain>(StringComparer.OrdinalIgnoreCase);
        [XmlIgnore]
        public Dictionary<string, List<ISubscribedFolder>> SubscribedFolderList { get; } = new Dictionary<string, List<ISubscribedFolder>>();
        [XmlIgnore]
        public Dictionary<string, List<string>> MailingListMemberList { get; } = new Dictionary<string, List<string>>();
        [XmlIgnore]
        public Dictionary<string, List<MigratedPublicFolder>> IwPublicFolderList { get; } = new Dictionary<string, List<MigratedPublicFolder>>();
        /// <summary>
        /// Maps a key to a set of member strings. Being a HashSet, adding the same member twice
        /// keeps one copy, but with case-sensitive comparison.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, HashSet<string>> KerioGalMembers { get; } = new Dictionary<string, HashSet<string>>();
        /// <summary>Domain to the local part of its public-folder admin.</summary>
        [XmlIgnore]
        public Dictionary<string, string> KerioPublicFolderAdminList { get; } = new Dictionary<string, string>();

        /// <summary>
        /// True when the date lies outside the configured window (UseDateFrom/DateFrom, UseDateTo/DateTo).
        /// </summary>
        public bool SkipByDate(DateTime? date)
        {
            // A missing date never causes a skip, whatever the window.
            if (date == null)
            {
                return false;
            }
            // Both bounds are inclusive: a date equal to DateFrom or DateTo is kept, and one tick
            // earlier than DateFrom is skipped when UseDateFrom is set. DateTime comparison uses
            // ticks only and ignores Kind, so local and UTC values are compared as they stand.
            return (UseDateFrom && date.Value < DateFrom) || (UseDateTo && date.Value > DateTo);
        }

        /// <summary>
        /// Builds the target server's credentials from the ZaltavexServer* settings. Each call
        /// returns a new LoginCredentials.
        /// </summary>
        public LoginCredentials GetZaltaVexTargetLoginCredentials()
        {
            return Credentials(ZaltavexServerLocation, ZaltavexServerAdminUsername, ZaltavexServerAdminPassword, ZaltavexServerHttpPort, ZaltavexServerHttpUseTls,
                ZaltavexServerImapPort, ZaltavexServerImapUseTls, ZaltavexServerImapAlwaysTrust, ZaltavexServerGwSuperUser, ZaltavexServerGwSuperPass);
        }

        /// <summary>
        /// Same as the target version, but reads the ZaltavexSource* settings.
        /// </summary>
        public LoginCredentials GetZaltaVexSourceLoginCredentials()
        {
            return Credentials(ZaltavexSourceLocation, ZaltavexSourceAdminUsername, ZaltavexSourceAdminPassword, ZaltavexSourceHttpPort, ZaltavexSourceHttpUseTls,
                ZaltavexSourceImapPort, ZaltavexSourceImapUseTls, ZaltavexSourceImapAlwaysTrust, ZaltavexSourceGwSuperUser, ZaltavexSourceGwSuperPass);
        }

        /// <summary>
        /// The older name of GetZaltaVexTargetLoginCredentials.
        /// </summary>
        public LoginCredentials GetZaltaVexLoginCredentials()
        {
            // Gives the same result as GetZaltaVexTargetLoginCredentials.
            return GetZaltaVexTargetLoginCredentials();
        }

        /// <summary>
        /// The admin account of the source or the target server.
        /// </summary>
        public string GetZaltaVexAdmin(bool isSource)
        {
            // Returns only the user name. The password comes with the full credentials.
            return isSource ? ZaltavexSourceAdminUsername : ZaltavexServerAdminUsername;
        }

        public GroupwareContext GetGroupwareContext()
        {
            // Pairs the target's mail and retrieved-mail paths with ExchangeServerVersion in a new
            // object on each call.
            return new GroupwareContext(ZaltavexServerMailPath, ZaltavexServerRetrievedMailPath, ExchangeServerVersion);
        }

        /// <summary>
        /// HTTP port 0 picks the port from the TLS flag: 0 with TLS gives 443, and 0 without TLS
        /// gives 80. Any non-zero port, such as 8080, is kept whatever the flag says. The IMAP port
        /// gets no such fallback.
        /// </summary>
        private static LoginCredentials Credentials(string host, string user, string password, int httpPort, bool httpTls, int imapPort, bool imapTls,
            bool imapTrust, string gwUser, string gwPass)
        {
            return new LoginCredentials
            {
                Hostname = host,
                Username = user,
                Password = password,
                HttpPort = httpPort != 0 ? httpPort : (httpTls ? 443 : 80),
                HttpUseTls = httpTls,
                ImapPort = imapPort,
                ImapUseTls = imapTls,
                ImapTrustCertificate = imapTrust,
                GwUser = gwUser,
                GwPass = gwPass
            };
        }
    }
}
