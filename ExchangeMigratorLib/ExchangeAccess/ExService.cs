/*
 * Adapts an EWS ExchangeService to the migrator's IService contract. It covers folder hierarchy
 * and item sync, public folder discovery and enqueueing, address resolution and group expansion,
 * and per-user settings (signature, categories, inbox rules, out-of-office) converted into the
 * target's types. Most server calls are wrapped in ExchangeConnector.BackoffCall. Impersonate must
 * run first, because the per-user reads send or log m_service.ImpersonatedUserId.Id. Item-sync
 * batch size is a static budget shared by every instance and updated with Interlocked. Most
 * failures are logged and returned as null or empty; ExplorePublicFolders and Bind(string) let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Serialization;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Exceptions;
using Zaltavex.ExchangeMigratorLib.Items.Folders;
using Zaltavex.ExchangeMigratorLib.Services;
using Zaltavex.ZaltavexUtils.Log;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    public class ExService : IService, IDisposable
    {
        /// <summary>
        /// One static logger shared by all instances; the static ImportanceToPriority also writes
        /// to it.
        /// </summary>
        private static Logger.Helper m_log = new Logger.Helper("ExchangeService");
        /// <summary>
        /// Static, so every ExService instance reads and writes the same item-count budget through
        /// SyncFolderItems; it starts from the configured ItemQueueLength when the type is first
        /// used.
        /// </summary>
        private static int m_syncedItemCount = MigratorSettings.Instance.ItemQueueLength;

        /// <summary>
        /// Every call goes through this service object, so the impersonated user set on it applies
        /// to all later requests made by this instance.
        /// </summary>
        private ExchangeService m_service;

        /// <summary>
        /// Matches any run from '&lt;' to the next '&gt;', so GetOoOf can strip every HTML tag from
        /// an out-of-office message and keep only the text between tags.
        /// </summary>
        private static readonly Regex m_htmlTagRemover = new Regex("<[^>]+>");
        /// <summary>
        /// Group 1 collects each size/color/face attribute name and group 2 its value (quotes
        /// optional), in matching order; group 3 is the text after the tag. Only lower-case tag and
        /// attribute names match, because no ignore-case option is set.
        /// </summary>
        private static readonly Regex m_signatureFontRegex = new Regex(@"\<font(?: +(size|color|face)=\""?([^\""]*?)\""?)+ *\>(.*)");

        /// <summary>
        /// Maps the integer color attribute of a category in the CategoryList XML (-1 through 24)
        /// to a drawing color. GetCategories looks values up with the indexer, so any other number
        /// throws and the whole category read returns null.
        /// </summary>
        private Dictionary<int, System.Drawing.Color> m_colorsMapping = new Dictionary<int, System.Drawing.Color>()
        {
            { -1, System.Drawing.Color.White },     //Tag_0
            {  0, System.Drawing.Color.Red },       //Tag_1
            {  1, System.Drawing.Color.Orange },    //Tag_2
            {  2, System.Drawing.Color.FromArgb(0, 0xFF, 0xCA, 0x4C) },//Tag_3
            {  3, System.Drawing.Color.Yellow },    //Tag_4
            {  4, System.Drawing.Color.Green },     //Tag_5
            {  5, System.Drawing.Color.Teal },      //Tag_6
            {  6, System.Drawing.Color.Olive },     //Tag_7
            {  7, System.Drawing.Color.Blue },      //Tag_8
            {  8, System.Drawing.Color.Purple },    //Tag_9
            {  9, System.Drawing.Color.Maroon },    //Tag_10
            { 10, System.Drawing.Color.FromArgb(0, 0xC4, 0xCC, 0xDD) },   //Tag_11
            { 11, System.Drawing.Color.FromArgb(0, 0x8C, 0x9C, 0xBD) },   //Tag_12
            { 12, System.Drawing.Color.Gray },      //Tag_13
            { 13, System.Drawing.Color.DarkGray },  //Tag_14
            { 14, System.Drawing.Color.Black },     //Tag_15
            { 15, System.Drawing.Color.DarkRed },   //Tag_16
            { 16, System.Drawing.Color.DarkOrange },//Tag_17
            { 17, System.Drawing.Color.FromArgb(0, 0xB1, 0x4F, 0x0D) },   //Tag_18
            { 18, System.Drawing.Color.FromArgb(0, 0x99, 0x94, 0x00) },   //Tag_19
            { 19, System.Drawing.Color.DarkGreen }, //Tag_20
            { 20, System.Drawing.Color.FromArgb(0, 0x2E, 0x7D, 0x64) },   //Tag_21
            { 21, System.Drawing.Color.DarkOliveGreen },//Tag_22
            { 22, System.Drawing.Color.DarkBlue },  //Tag_23
            { 23, System.Drawing.Color.FromArgb(0, 0x50, 0x32, 0x8F) },   //Tag_24
            { 24, System.Drawing.Color.FromArgb(0, 0x82, 0x37, 0x5F) }    //Tag_25
        };

        public ExService(ExchangeService service)
        {
            m_service = service;
        }

        /// <summary>
        /// Sets the mailbox that later requests on the shared service run as. GetContentFilterRules
        /// and GetOoOf pass ImpersonatedUserId.Id as the target mailbox, so they depend on this
        /// having been called.
        /// </summary>
        public void Impersonate(ConnectingIdType idType, string itemId)
        {
            m_service.ImpersonatedUserId = new ImpersonatedUserId(idType, itemId);
        }

        /// <summary>
        /// A single SyncFolderHierarchy request from the given sync state with first-class
        /// properties. The result is wrapped together with its MoreChangesAvailable flag and new
        /// SyncState, and each change is keyed by its folder's UniqueId; callers page by passing
        /// the returned state back in.
        /// </summary>
        public IChangeCollection<IFolderChange> SyncFolderHierarchy(string masterObject, string folderSyncState)
        {
            var folderChange = ExchangeConnector.BackoffCall(() => m_service.SyncFolderHierarchy(PropertySet.FirstClassProperties, folderSyncState));
            return new ExChangeCollection<ExFolderChange, FolderChange>(
                folderChange.MoreChangesAvailable,
                folderChange.SyncState,
                folderChange,
                (fCh) => fCh.FolderId.UniqueId);
        }

        /// <summary>
        /// Only ExFolder instances can be synced; any other IFolder is logged and yields null
        /// instead of a change collection.
        /// </summary>
        public IChangeCollection<IItemChange> SyncFolderItems(IFolder folder, string dbSyncState)
        {
            var exFolder = folder as ExFolder;
            if (exFolder == null)
            {
                m_log.WriteLog(LogLevel.ERROR, $"Cannot migrate items from folder {folder.DisplayName}. It is not Exchange folder.");
                return null;
            }

            //unpacing to have limit based on global value
            exFolder.SyncItemCount = Interlocked.CompareExchange(ref m_syncedItemCount, 0, 0);
            // The folder may adjust SyncItemCount while it syncs. The finally block publishes the
            // adjusted value back to the shared static even when SyncItems throws, so the next
            // folder on any thread starts from the updated budget.
            try
            {
                return exFolder.SyncItems(dbSyncState);
            }
            finally
            {
                Interlocked.Exchange(ref m_syncedItemCount, exFolder.SyncItemCount);
            }
        }

        /// <summary>
        /// Pages through the direct children of the public folders root, with page size
        /// MaxFoldersInView. Each page's NextPageOffset feeds the next request until MoreAvailable
        /// is false. Any failure is rethrown as ExchangeMigratorException carrying the original
        /// message, so a partial list is never returned.
        /// </summary>
        public List<IFolder> ExplorePublicFolders()
        {
            int offset;


            Logger.Instance.WriteLog(LogLevel.DEBUG, "OneInOne, exploring public folders");
            List<IFolder> publicFolders = new List<IFolder>();
            try
            {
                offset = 0;
                FindFoldersResults folders = null;
                bool moreAvailable = false;
                do
                {
                    folders = ExchangeConnector.BackoffCall(() =>
                        m_service.FindFolders(
                            WellKnownFolderName
                                .PublicFoldersRoot,
                            new FolderView(MigratorSettings.Instance.MaxFoldersInView, offset)));
                    if (folders != null)
                    {
                        foreach (Folder folder in folders)
                        {
                            Logger.Instance.WriteLog(LogLevel.DEBUG, $"OneInOne, found folder {folder.DisplayName}");
                            publicFolders.Add(new ExFolder(folder));
                        }

                        // A missing NextPageOffset becomes 0. That only matters if MoreAvailable
                        // is also true, in which case the next request starts again from the first
                        // page.
                        offset = folders.NextPageOffset.GetValueOrDefault();

                        moreAvailable = folders.MoreAvailable;
                    }
                } while (moreAvailable);
                Logger.Instance.WriteLog(LogLevel.DEBUG, $"OneInOne, no more public folders found");
            }
            catch (Exception e)
            {
                throw new ExchangeMigratorException("Unable to explore public folders, because " + e.Message, e);
            }

            return publicFolders;
        }

        /// <summary>
        /// Returns an empty string for a null or empty address. Addresses whose routing type is not
        /// "EX" are returned unchanged. "EX" addresses are resolved against the directory to an
        /// SMTP address, and any failure or lack of an SMTP mailbox also yields an empty string.
        /// </summary>
        public string ResolveAddress(EmailAddress address)
        {
            if (address == null || string.IsNullOrEmpty(address.Address))
            {
                return string.Empty;
            }
            // The comparison is ordinal and case-sensitive, so only the exact routing type "EX" is
            // sent to the directory lookup.
            if (string.IsNullOrEmpty(address.RoutingType) || !address.RoutingType.Equals("EX"))
            {
                m_log.WriteLog(LogLevel.DEBUG, $"Returning address {address.Address} for routing type {address.RoutingType}");
                return address.Address;
            }
            m_log.WriteLog(LogLevel.DEBUG, $"Resolving EX address {address.Address}");
            try
            {
                var names = ExchangeConnector.BackoffCall(() =>
                {
                    return m_service.ResolveName(
                        address.Address, // name or email which we want to resolve
                        ResolveNameSearchLocation
                            .DirectoryOnly,
                        true); // Retrieve the contact's full set of properties in addition to display names and email addresses.
                });

                if (names == null || names.Count == 0)
                {
                    m_log.WriteLog(LogLevel.DEBUG, $"Received zero addresses for {address.Address}");
                    return string.Empty; // error
                }

                // The first resolution whose mailbox has routing type "SMTP" wins; the order of
                // the server's results decides which address is used when several match.
                foreach (NameResolution contactInfo in names)
                {
                    EmailAddress emailAdr = contactInfo.Mailbox;
                    if (emailAdr != null && emailAdr.RoutingType.Equals("SMTP"))
                    {
                        m_log.WriteLog(LogLevel.DEBUG, $"Using e-mail address {emailAdr.Address} for requested address {address.Address}. Other addresses are ignored");
                        return emailAdr.Address;
                    }
                }

                m_log.WriteLog(LogLevel.DEBUG,
                    $"For address {address.Address} server returned only contact informations without e-mail address");
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR,
                    $"Failed to resolve address {address.Address}. Error: {LogUtils.DumpException(e)}");
            }

            return string.Empty;
        }

        /// <summary>
        /// Unlike Bind(WellKnownFolderName), this overload has no catch, so a bind that still fails
        /// after backoff reaches the caller as an exception; a null result maps to null.
        /// </summary>
        public IFolder Bind(string folderId)
        {
            Folder folder = ExchangeConnector.BackoffCall(() => Folder.Bind(m_service, folderId));
            if (folder != null)
            {
                return new ExFolder(folder);
            }

            return null;
        }

        public IFolder Bind(WellKnownFolderName folderName)
        {
            return BindImpl(folderName, true);
        }

        /// <summary>
        /// Shared by Bind and BindNoLog. Any exception is swallowed and the method returns null, so
        /// callers cannot tell a missing folder from a server error; makeLogging only controls
        /// whether the failure is written at DEBUG level.
        /// </summary>
        private IFolder BindImpl(WellKnownFolderName folderName, bool makeLogging)
        {
            Folder folder = null;
            try
            {
                folder = ExchangeConnector.BackoffCall(() => Folder.Bind(m_service, folderName));
            }
            catch (Exception e)
            {
                if (makeLogging)
                {
                    m_log.WriteLog(LogLevel.DEBUG, $"Exchange bind for folder {folderName} failed with exception: {e.Message}");
                }
            }
            if (folder != null)
            {
                return new ExFolder(folder);
            }

            return null;
        }

        public IFolder BindNoLog(WellKnownFolderName folderName)
        {
            return BindImpl(folderName, false);
        }

        /// <summary>
        /// A FolderId built from a well-known name carries no unique id, so this normally returns
        /// the enum name itself, for example "Inbox" for WellKnownFolderName.Inbox.
        /// </summary>
        public string GetFolderId(WellKnownFolderName folderName)
        {
            string folderId = new FolderId(folderName).UniqueId;
            return string.IsNullOrEmpty(folderId) ? $"{folderName}" : folderId;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns one entry per member address of the group, or null when the server returns
        /// nothing or the expansion fails; an empty list means the group has no members.
        /// </summary>
        public List<string> ExpandMailingList(string sourceAddress)
        {
            try
            {
                ExpandGroupResults results = ExchangeConnector.BackoffCall(() => m_service.ExpandGroup(sourceAddress));
                if (results == null)
                {
                    return null;
                }

                var expandedDlList = new List<string>();
                foreach (var emailAddrRecord in results)
                {
                    expandedDlList.Add(emailAddrRecord.Address);
                }

                return expandedDlList;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, $"Attempt to expand group {sourceAddress} failed: {LogUtils.DumpException(e)}");
            }

            return null;
        }

        /// <summary>
        /// Members of a group; an Exchange group's source id is its address (see MigratedGroup), which EWS expands.
        /// </summary>
        public List<string> ExpandGroup(string sourceSid)
        {
            return ExpandMailingList(sourceSid);
        }

        /// <summary>
        /// Turns the configured public-folder mode into MigratedPublicFolder entries added to the
        /// target domain's SelectedItems. The outcome is reported only through message, never by an
        /// exception. A migration mode outside the two handled cases adds nothing but still reports
        /// success.
        /// </summary>
        public void ExpandPublicFolders(out string message)
        {

            try
            {
                Logger.Instance.WriteLog(LogLevel.DEBUG, $"Expanding public folders, {MigratorSettings.Instance.PublicFoldersTargetDomain}");
                // Looks up the configured target domain in FoundDomains; a null result stops the
                // method with "Target domain not found" before anything is enqueued.
                MigratedDomain selectedDomain =
                    MigratorSettings.Instance.FoundDomains[
                        MigratorSettings.Instance.PublicFoldersTargetDomain];
                if (selectedDomain == null)
                {
                    message = "Target domain not found";
                    return;
                }
                switch (MigratorSettings.Instance.PublicFoldersMigration)
                {
                    case PublicFoldersMigrationType.AllInOne:
                        Logger.Instance.WriteLog(LogLevel.DEBUG, $"AllInOne {MigratorSettings.Instance.ExchangeSourcePublicFoldersAddress}, {MigratorSettings.Instance.PublicFoldersTargetDomain}");

                        // AllInOne enqueues a single entry named "publicfolders" with no bound
                        // folder, so the whole public folder tree travels as one item.
                        selectedDomain.SelectedItems.Add(new MigratedPublicFolder("publicfolders",
                            MigratorSettings.Instance.PublicFoldersTargetDomain, MigratorSettings.Instance.ExchangeSourcePublicFoldersAddress, null, //has IFolder boundFolder = null,
                            new Dictionary<string, string>()));
                        break;
                    case PublicFoldersMigrationType.OneInOne:
                        List<IFolder> exchangePublicFolders = ExplorePublicFolders();
                        for (var i = 0; i < exchangePublicFolders.Count; i++)
                        {
                            // OneInOne enqueues one entry per top-level public folder, numbered
                            // from 1: three folders become "publicfolders1", "publicfolders2" and
                            // "publicfolders3", each bound to its ExFolder.
                            MigratedPublicFolder publicFolder = new MigratedPublicFolder(string.Format("publicfolders{0}", (i + 1)),
                                MigratorSettings.Instance.PublicFoldersTargetDomain,
                                    MigratorSettings.Instance.ExchangeSourcePublicFoldersAddress,
                                    exchangePublicFolders[i],
                                    new Dictionary<string, string>());
                            Logger.Instance.WriteLog(LogLevel.INFO, "Adding public folder " + exchangePublicFolders[i].DisplayName);
                            selectedDomain.SelectedItems.Add(publicFolder);
                        }
                        break;
                }
                message = "Public folders enqueued for migration";
            }
            catch (System.Net.WebException e)
            {
                // TrustFailure is the web status for a server certificate that fails validation,
                // so it gets its own message; every other WebException reports the server's
                // message.
                if (e.Status == System.Net.WebExceptionStatus.TrustFailure)
                {
                    message = "Unable to enqueue public folders, because Exchange certificate is not trusted";
                    return;
                }
                message = $"Unable to enqueue public folders, because Exchange's web service reported an error: {e.Message}";
            }
            catch (Exception e)
            {
                message = "Unable to explore public folders, because: " + e.Message;
            }
        }

        public string GetUserVCard(string userDomainName, string companyContactId, string userId)
        {
            return string.Empty;
        }

        public HashSet<string> GetGalMembers(string domainName)
        {
            return new HashSet<string>();
        }

        /// <summary>
        /// Reads the OWA user options and returns the user's signature as an HTML-encoded string,
        /// or null when the service is missing, the server predates Exchange 2010, no signature is
        /// stored, or the read fails. The HTML signature is preferred, and its font tags are
        /// rewritten as styled spans first.
        /// </summary>
        public string GetSignature()
        {
            if (m_service == null || MigratorSettings.Instance.ExchangeServerVersion < ExchangeVersion.Exchange2010)
            {
                m_log.WriteLog(LogLevel.ERROR, $"Cannot read user signature. Service is not initialized or Exchange is older than 2010 (configured EX version: {MigratorSettings.Instance.ExchangeServerVersion})");
                return null;
            }

            try
            {
                // The "OWA.UserOptions" configuration object lives on the mailbox root and holds
                // the "signaturehtml" and "signaturetext" entries read below.
                var config = ExchangeConnector.BackoffCall(() =>
                    UserConfiguration.Bind(m_service, "OWA.UserOptions", WellKnownFolderName.Root,
                        UserConfigurationProperties.All));
                if (config == null)
                {
                    m_log.WriteLog(LogLevel.DEBUG, "UserOptions not provided for " + m_service.ImpersonatedUserId.Id);
                    return null;
                }
                string signature = null;
                if (config.Dictionary.ContainsKey("signaturehtml"))
                {
                    signature = config.Dictionary["signaturehtml"] as string;
                    if (!string.IsNullOrEmpty(signature))
                    {
                        // Inserts a CRLF before every '<' and splits on CRLF, so each piece starts
                        // with at most one tag. Existing CRLFs in the signature are split on too,
                        // and because the pieces are joined back with no separator, the
                        // signature's own line breaks are dropped.
                        var signaturePieces = signature.Replace("<", "\r\n<").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                        for (var i = 0; i < signaturePieces.Length; i++)
                        {
                            // Example: the piece <font size="2" color="FF0000">Hi matches with
                            // names size and color, values 2 and FF0000, and text Hi. It becomes
                            // <span style="font-size:13px; color:#FF0000; ">Hi.
                            var match = m_signatureFontRegex.Match(signaturePieces[i]);
                            if (match.Success)
                            {
                                signaturePieces[i] = "<span style=\"" + ConvertFontToStyle(match.Groups[1].Captures, match.Groups[2].Captures) + "\">" +
                                                     match.Groups[3].Value;
                            }
                            else
                            {
                                // A closing font tag that starts a piece is swapped for a closing
                                // span, so every span opened above is closed where the font tag
                                // was.
                                if (signaturePieces[i].StartsWith("</font>", StringComparison.OrdinalIgnoreCase))
                                {
                                    signaturePieces[i] = signaturePieces[i].Replace("</font>", "</span>");
                                }
                            }
                        }
                        signature = string.Join(string.Empty, signaturePieces);
                    }
                }
                // The plain-text signature is used only when the HTML one is absent or empty after
                // conversion.
                if (string.IsNullOrEmpty(signature) && config.Dictionary.ContainsKey("signaturetext"))
                {
                    signature = config.Dictionary["signaturetext"] as string;
                }
                if (string.IsNullOrEmpty(signature))
                {
                    return null;
                }
                // Encoding escapes every '<', '>', '&' and quote, including the span markup built
                // above, so callers receive escaped text rather than live HTML.
                signature = HttpUtility.HtmlEncode(signature);

                m_log.WriteLog(LogLevel.DEBUG,
                    "Received signature " + signature + " for user " + m_service.ImpersonatedUserId.Id);

                return signature;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR,
                    "Failed to read user signature from Exchange for user " + m_service.ImpersonatedUserId.Id +
                    ". Error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// XmlSerializer shape of one category element from the CategoryList configuration. Each
        /// field is read from an XML attribute; of these, GetCategories uses only Name and Color.
        /// </summary>
        [XmlRoot(ElementName = "category")]
        public class XMLCategory
        {
            [XmlAttribute(AttributeName = "name")]
            public string Name { get; set; }
            [XmlAttribute(AttributeName = "color")]
            public int Color { get; set; }
            [XmlAttribute(AttributeName = "keyboardShortcut")]
            public int KeyboardShortcut { get; set; }
            [XmlAttribute(AttributeName = "usageCount")]
            public int UsageCount { get; set; }
            [XmlAttribute(AttributeName = "lastTimeUsedNotes")]
            public DateTime LastTimeUsedNotes { get; set; }
            [XmlAttribute(AttributeName = "lastTimeUsedJournal")]
            public DateTime LastTimeUsedJournal { get; set; }
            [XmlAttribute(AttributeName = "lastTimeUsedContacts")]
            public DateTime LastTimeUsedContacts { get; set; }
            [XmlAttribute(AttributeName = "lastTimeUsedTasks")]
            public DateTime LastTimeUsedTasks { get; set; }
            [XmlAttribute(AttributeName = "lastTimeUsedCalendar")]
            public DateTime LastTimeUsedCalendar { get; set; }
            [XmlAttribute(AttributeName = "lastTimeUsedMail")]
            public DateTime LastTimeUsedMail { get; set; }
            [XmlAttribute(AttributeName = "lastTimeUsed")]
            public DateTime LastTimeUsed { get; set; }
            [XmlAttribute(AttributeName = "lastSessionUsed")]
            public int LastSessionUsed { get; set; }
            [XmlAttribute(AttributeName = "guid")]
            public string Guid { get; set; }
            [XmlAttribute(AttributeName = "renameOnFirstUse")]
            public int RenameOnFirstUse { get; set; }
        }

        /// <summary>
        /// Root element of the CategoryList XML; the serializer only accepts a root in the
        /// "CategoryList.xsd" namespace, and Category holds every child category element.
        /// </summary>
        [XmlRoot(ElementName = "categories", Namespace = "CategoryList.xsd")]
        public class XMLCategories
        {
            [XmlElement(ElementName = "category")]
            public List<XMLCategory> Category { get; set; }
            [XmlAttribute(AttributeName = "default")]
            public string Default { get; set; }
            [XmlAttribute(AttributeName = "lastSavedSession")]
            public int LastSavedSession { get; set; }
            [XmlAttribute(AttributeName = "lastSavedTime")]
            public DateTime LastSavedTime { get; set; }
            [XmlAttribute(AttributeName = "xmlns")]
            public string Xmlns { get; set; }
        }

        /// <summary>
        /// Reads the user's category list and converts each entry to a Category with an HTML color
        /// string. Any failure, including a color number missing from m_colorsMapping, is logged
        /// and returns null rather than a partial list.
        /// </summary>
        public List<Category> GetCategories()
        {
            //https://docs.microsoft.com/en-us/exchange/client-developer/exchange-web-services/categories-in-ews-in-exchange
            try
            {
                // This bind is a direct call, not wrapped in ExchangeConnector.BackoffCall, so a
                // throttled request fails at once and lands in the catch below.
                var config = UserConfiguration.Bind(m_service, "CategoryList", WellKnownFolderName.Calendar, UserConfigurationProperties.All);
                byte[] correctedXmlData = config.XmlData;

                // These three bytes are the UTF-8 byte order mark; it is removed so the decoded
                // string starts with the XML declaration instead of the U+FEFF character.
                if (config.XmlData[0] == 0xEF && config.XmlData[1] == 0xBB && config.XmlData[2] == 0xBF)
                {
                    correctedXmlData = config.XmlData.Skip(3).ToArray();
                }
                string xmlStr = System.Text.Encoding.UTF8.GetString(correctedXmlData);

                XmlSerializer serializer = new XmlSerializer(typeof(XMLCategories));

                List<Category> categories = new List<Category>();

                using (TextReader reader = new StringReader(xmlStr))
                {
                    XMLCategories categoryList = (XMLCategories)serializer.Deserialize(reader);
                    foreach (var category in categoryList.Category)
                    {
                        // ColorTranslator.ToHtml yields the color name for named colors (Red gives
                        // "Red") and a "#RRGGBB" string for the FromArgb entries; the alpha byte
                        // is ignored.
                        categories.Add(new Category(category.Name, System.Drawing.ColorTranslator.ToHtml(m_colorsMapping[category.Color])));
                    }
                }

                return categories;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, $"Failed to read categories for {m_service.ImpersonatedUserId.Id}. Error: {e}");
            }

            return null;
        }

        /// <summary>
        /// Converts the user's Exchange inbox rules into one ZaltaVex filter per rule, in priority
        /// order. Returns null when the setting is off, the server is older than Exchange 2010 SP1,
        /// the server returns no rules, or reading fails. A rule that cannot be fully expressed is
        /// kept but disabled, with the unsupported parts appended to its title.
        /// </summary>
        public ZaltaVexContentFilter GetContentFilterRules(Dictionary<string, ZaltaVexFolderType> folderTypeMap)
        {
            if(!MigratorSettings.Instance.MigrateExchangeInboxRules)
            {
                m_log.WriteLog(LogLevel.DEBUG, $"Inbox rules migration is turned off for user {m_service.ImpersonatedUserId.Id}");
                return null;
            }

            if (MigratorSettings.Instance.ExchangeServerVersion < ExchangeVersion.Exchange2010_SP1)
            {
                m_log.WriteLog(LogLevel.DEBUG, $"Skipped inbox rules migration from exchange {MigratorSettings.Instance.ExchangeServerVersion} for user {m_service.ImpersonatedUserId.Id}");
                return null;
            }

            try
            {
                var rules = ExchangeConnector.BackoffCall(() => m_service.GetInboxRules(m_service.ImpersonatedUserId.Id));
                if (rules == null)
                {
                    return null;
                }

                ZaltaVexContentFilter filter = new ZaltaVexContentFilter();

                // Sorting by Priority keeps the target filters in Exchange's evaluation order. Two
                // rules with the same Priority make Add throw, and the catch below then returns
                // null for the whole rule set.
                var sortedRules = new SortedList<int, Rule>();
                foreach (var rule in rules)
                {
                    sortedRules.Add(rule.Priority, rule);
                }

                foreach (var exRule in sortedRules)
                {
                    ZaltaVexContentFilter.Filter iwsFilter = new ZaltaVexContentFilter.Filter
                    {
                        Title = exRule.Value.DisplayName
                    };

                    string partialSupported;

                    AddRuleActions(folderTypeMap, exRule.Value.Actions, iwsFilter, out partialSupported);

                    string unsupportedPredicates;
                    // Conditions are added as And entries, and the rule's exceptions as AndNot
                    // entries, into the same ConditionList, so one target filter carries both.
                    AddRuleConditions(exRule.Value.Conditions, iwsFilter.ConditionList, out unsupportedPredicates, ZaltaVexContentFilter.ContainType.And);

                    string unsupportedExceptions;
                    AddRuleConditions(exRule.Value.Exceptions, iwsFilter.ConditionList, out unsupportedExceptions, ZaltaVexContentFilter.ContainType.AndNot);

                    // A rule keeps its enabled state only when actions, conditions and exceptions
                    // all converted fully.
                    if (string.IsNullOrEmpty(partialSupported)
                        && string.IsNullOrEmpty(unsupportedPredicates)
                        && string.IsNullOrEmpty(unsupportedExceptions)
                    )
                    {
                        iwsFilter.Active = exRule.Value.IsEnabled == true ? 1 : 0;
                    }
                    else
                    {
                        iwsFilter.Active = 0;
                        // Example: rule "Spam" with an AssignCategories action and a Categories
                        // condition becomes "Spam (Unsupported actions: Assign Categories)
                        // (Unsupported And: Categories)" and is saved as inactive.
                        iwsFilter.Title += partialSupported + unsupportedPredicates + unsupportedExceptions;
                    }

                    filter.FilterList.Add(iwsFilter);
                }
                return filter;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, "Failed to read Inbox Rules for " + m_service.ImpersonatedUserId.Id + ". Error: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Reads the out-of-office settings of the impersonated user and converts them to an
        /// AutoResponderConfig with tags stripped. Start and end dates are filled only for a
        /// scheduled reply. Returns null when the server returns nothing or the read fails.
        /// </summary>
        public AutoResponderConfig GetOoOf()
        {
            try
            {
                OofSettings settings = ExchangeConnector.BackoffCall(() => m_service.GetUserOofSettings(m_service.ImpersonatedUserId.Id));
                if (settings == null)
                {
                    m_log.WriteLog(LogLevel.DEBUG, $"No Out of Office information returned for {m_service.ImpersonatedUserId.Id}");
                    return null;
                }

                // When any external audience is allowed, the external reply text is used for
                // everyone; otherwise the internal reply is used.
                var reply = settings.AllowExternalOof != OofExternalAudience.None
                    ? settings.ExternalReply
                    : settings.InternalReply;

                if (settings.AllowExternalOof != OofExternalAudience.None)
                {
                    m_log.WriteLog(LogLevel.INFO, $"Using Out Of Office message for external audience for user {m_service.ImpersonatedUserId.Id}");
                }

                // Removes tags, splits on '\n' dropping empty lines, and rejoins with '\n'. For
                // example, "<p>Away</p>\n\n<p>Back Monday</p>" becomes "Away\nBack Monday". A null
                // message becomes an empty string.
                var rawMessages = reply.Message == null ? null : m_htmlTagRemover.Replace(reply.Message, "").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                var cleanMessage = rawMessages == null ? string.Empty : string.Join("\n", rawMessages);
                var mode = ConvertOofState(settings.State);
                return new AutoResponderConfig(mode, 0, settings.State == OofState.Scheduled ? (DateTime?)settings.Duration.StartTime : null,
                    settings.State == OofState.Scheduled ? (DateTime?)settings.Duration.EndTime : null, false, string.Empty, cleanMessage, new List<string>()); // ForwardRecipList
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, $"Failed to read Out of Office for {m_service.ImpersonatedUserId.Id}. Error: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Maps the HTML font size 1 through 7 to a pixel size; any other number, for example 0 or
        /// 9, falls back to 16px, the same as size 3.
        /// </summary>
        private static string ConvertSize(int size)
        {
            switch (size)
            {
                case 1: return "10px";
                case 2: return "13px";
                case 3: return "16px";
                case 4: return "18px";
                case 5: return "24px";
                case 6: return "32px";
                case 7: return "48px";
                default: return "16px";
            }
        }

        /// <summary>
        /// Builds a CSS style string from the font attributes captured by m_signatureFontRegex,
        /// pairing names and values by index and stopping at the shorter list; each declaration
        /// ends with "; ".
        /// </summary>
        private static string ConvertFontToStyle(CaptureCollection attrNameList, CaptureCollection attrValueList)
        {
            var style = string.Empty;
            // The size value goes through int.TryParse, which accepts a leading sign, so "+2"
            // becomes 13px and "-1" falls back to 16px. A value that is not a number is copied
            // into font-size unchanged.
            for (var i = 0; i < attrNameList.Count && i < attrValueList.Count; i++)
            {
                if (attrNameList[i].Value.Equals("size"))
                {
                    int fontSize;
                    style += int.TryParse(attrValueList[i].Value, out fontSize) ? "font-size:" + ConvertSize(fontSize) + "; " : "font-size:" + attrValueList[i].Value + "; ";
                }
                else if (attrNameList[i].Value.Equals("face"))
                {
                    style += "font-family:" + attrValueList[i].Value + "; ";
                }
                else if (attrNameList[i].Value.Equals("color"))
                {
                    // The captured value is prefixed with '#', so a bare hex value like FF0000
                    // becomes "color:#FF0000; ".
                    style += "color:#" + attrValueList[i].Value + "; ";
                }
            }
            return style;
        }

        /// <summary>
        /// Both Enabled and Scheduled turn the responder on; Disabled and any other state leave it
        /// in normal mode.
        /// </summary>
        private static AutoResponderConfig.ResponderMode ConvertOofState(OofState state)
        {
            switch (state)
            {
                case OofState.Enabled:
                case OofState.Scheduled:
                    return AutoResponderConfig.ResponderMode.MODE_AUTO_REPLY;
                case OofState.Disabled:
                default:
                    return AutoResponderConfig.ResponderMode.MODE_NORMAL;
            }
        }

        /// <summary>
        /// Copies the supported actions of an Exchange rule onto the target filter. The names of
        /// unsupported actions that are present are collected into actionsAppendix, wrapped as "
        /// (Unsupported actions: ...)"; with no actions or only supported ones it stays empty.
        /// </summary>
        private void AddRuleActions(Dictionary<string, ZaltaVexFolderType> folderTypeMap, RuleActions actions, ZaltaVexContentFilter.Filter filter, out string actionsAppendix)
        {
            actionsAppendix = string.Empty;
            if (actions == null)
            {
                return;
            }

            actionsAppendix = CheckCondition(
                appendix: actionsAppendix,
                actionName: "Assign Categories",
                check: () => actions.AssignCategories != null && actions.AssignCategories.Count > 0);

            // Marking as read is stored by setting the bit with value 2 in Flags; other bits are
            // kept.
            if (actions.MarkAsRead)
            {
                filter.Flags |= 2;
            }

            filter.Priority = ImportanceToPriority(actions.MarkImportance);

            // GetFolder returns an empty path when the folder cannot be resolved, so a copy target
            // that is set but unresolved is reported as unsupported instead of being dropped
            // silently.
            filter.CopyToFolder = GetFolder(actions.CopyToFolder, folderTypeMap);
            actionsAppendix = CheckCondition(actionsAppendix, "Copy To Folder",
                () => (string.IsNullOrEmpty(filter.CopyToFolder) && actions.CopyToFolder != null));

            filter.MoveToFolder = GetFolder(actions.MoveToFolder, folderTypeMap);
            actionsAppendix = CheckCondition(actionsAppendix, "Move To Folder",
                () => (string.IsNullOrEmpty(filter.MoveToFolder) && actions.MoveToFolder != null));

            filter.Stop = actions.StopProcessingRules ? 1 : 0;

            string forwardTo = GetAddressListStr(actions.ForwardToRecipients);
            string forwardAsAttachment = GetAddressListStr(actions.ForwardAsAttachmentToRecipients);
            string redirectTo = GetAddressListStr(actions.RedirectToRecipients);
            // Joins the three recipient lists with ';' only between non-empty parts. Example:
            // forwardTo "a@x", no attachment recipients, redirectTo "b@y" gives "a@x;b@y".
            filter.Forward =
                forwardTo
                + ((!string.IsNullOrEmpty(forwardTo) && !string.IsNullOrEmpty(forwardAsAttachment)) ? ";" : "")
                + forwardAsAttachment
                + ((!string.IsNullOrEmpty(redirectTo) && !string.IsNullOrEmpty(forwardTo + forwardAsAttachment)) ? ";" : "")
                + redirectTo;

            // Redirect recipients are merged into Forward above and also set Delete to 1, just as
            // Delete and PermanentDelete do; otherwise Delete is 0.
            filter.Delete = actions.PermanentDelete || actions.Delete || !string.IsNullOrEmpty(redirectTo) ? 1 : 0;

            actionsAppendix = CheckCondition(actionsAppendix, "SMS Alert",
                () => actions.SendSMSAlertToRecipients != null && actions.SendSMSAlertToRecipients.Count > 0);

            actionsAppendix = CheckCondition(actionsAppendix, "Server Reply",
                () => actions.ServerReplyWithMessage != null && !string.IsNullOrEmpty(actions.ServerReplyWithMessage.UniqueId));

            // The names are wrapped only when at least one action was unsupported, so a fully
            // supported rule leaves the title untouched.
            if (!string.IsNullOrEmpty(actionsAppendix))
            {
                actionsAppendix = " (Unsupported actions: " + actionsAppendix + ")";
            }
        }

        /// <summary>
        /// Appends target conditions for the supported predicates, all tagged with containType (And
        /// for conditions, AndNot for exceptions). Every unsupported predicate that is set is named
        /// in unsupported, wrapped as " (Unsupported And: ...)" or " (Unsupported AndNot: ...)".
        /// </summary>
        private void AddRuleConditions(RulePredicates exConditionList, List<ZaltaVexContentFilter.Condition> iwsConditionList, out string unsupported, ZaltaVexContentFilter.ContainType containType)
        {
            unsupported = string.Empty;
            if (exConditionList == null)
            {
                return;
            }

            // Each string list (body, header, recipient, sender, subject) becomes at most one
            // condition whose values are ';'-joined. Sender and recipient addresses are first
            // resolved through ResolveAddress.
            unsupported = CheckCondition(unsupported, "Categories", () => exConditionList.Categories != null && exConditionList.Categories.Count > 0);

            AddConditions(exConditionList.ContainsBodyStrings, iwsConditionList, (int)ZaltaVexRuleConditionType.Body, containType);
            AddConditions(exConditionList.ContainsHeaderStrings, iwsConditionList, (int)ZaltaVexRuleConditionType.Header, containType);
            AddConditions(exConditionList.ContainsRecipientStrings, iwsConditionList, (int)ZaltaVexRuleConditionType.Recipient, containType);
            AddConditions(exConditionList.ContainsSenderStrings, iwsConditionList, (int)ZaltaVexRuleConditionType.Sender, containType);
            AddConditions(exConditionList.ContainsSubjectStrings, iwsConditionList, (int)ZaltaVexRuleConditionType.Subject, containType);

            unsupported = CheckCondition(unsupported, "SubjectOrBody", () => exConditionList.ContainsSubjectOrBodyStrings != null && exConditionList.ContainsSubjectOrBodyStrings.Count > 0);
            unsupported = CheckCondition(unsupported, "FlaggedForAction", () => exConditionList.FlaggedForAction.HasValue);

            AddEmailConditions(exConditionList.FromAddresses, iwsConditionList, (int)ZaltaVexRuleConditionType.Sender, containType);
            AddEmailConditions(exConditionList.SentToAddresses, iwsConditionList, (int)ZaltaVexRuleConditionType.Recipient, containType);
            unsupported = CheckCondition(unsupported, "FromConnectedAccounts", () => exConditionList.FromConnectedAccounts != null && exConditionList.FromConnectedAccounts.Count > 0);

            // Having attachments is expressed as an AttachmentCount condition matching ".*" with
            // NotEmpty. In an exception it uses NotMatchesPattern instead, so the attachment test
            // is negated without using the AndNot type.
            if (exConditionList.HasAttachments)
            {
                ZaltaVexContentFilter.Condition iwsCondition = new ZaltaVexContentFilter.Condition
                {
                    And = 1,
                    HeaderType = (int)ZaltaVexRuleConditionType.AttachmentCount,
                    ContainType = (int)(containType == ZaltaVexContentFilter.ContainType.AndNot ? ZaltaVexContentFilter.ContainType.NotMatchesPattern : ZaltaVexContentFilter.ContainType.NotEmpty),
                    Contain = ".*"
                };
                iwsConditionList.Add(iwsCondition);
            }

            // The importance test reuses the same priority numbers as the MarkImportance action,
            // written as a decimal string in Contain.
            if (exConditionList.Importance.HasValue)
            {
                int priority = ImportanceToPriority(exConditionList.Importance.Value);

                ZaltaVexContentFilter.Condition iwsCondition = new ZaltaVexContentFilter.Condition
                {
                    And = 1,
                    HeaderType = (int)ZaltaVexRuleConditionType.Priority,
                    ContainType = (int)containType,
                    Contain = $"{priority}"
                };
                iwsConditionList.Add(iwsCondition);
            }

            unsupported = CheckCondition(unsupported, "Sensitivity", () => exConditionList.Sensitivity.HasValue);
            unsupported = CheckCondition(unsupported, "IsApprovalRequest", () => exConditionList.IsApprovalRequest);
            unsupported = CheckCondition(unsupported, "IsAutomaticForward", () => exConditionList.IsAutomaticForward);
            unsupported = CheckCondition(unsupported, "IsAutomaticReply", () => exConditionList.IsAutomaticReply);
            unsupported = CheckCondition(unsupported, "IsEncrypted", () => exConditionList.IsEncrypted);
            unsupported = CheckCondition(unsupported, "IsMeetingRequest", () => exConditionList.IsMeetingRequest);
            unsupported = CheckCondition(unsupported, "IsMeetingResponse", () => exConditionList.IsMeetingResponse);
            unsupported = CheckCondition(unsupported, "IsNonDeliveryReport", () => exConditionList.IsNonDeliveryReport);
            unsupported = CheckCondition(unsupported, "IsPermissionControlled", () => exConditionList.IsPermissionControlled);
            unsupported = CheckCondition(unsupported, "IsReadReceipt", () => exConditionList.IsReadReceipt);
            unsupported = CheckCondition(unsupported, "IsSigned", () => exConditionList.IsSigned);
            unsupported = CheckCondition(unsupported, "IsVoicemail", () => exConditionList.IsVoicemail);

            unsupported = CheckCondition(unsupported, "ItemClasses", () => exConditionList.ItemClasses != null && exConditionList.ItemClasses.Count > 0);
            unsupported = CheckCondition(unsupported, "MessageClassifications", () => exConditionList.MessageClassifications != null && exConditionList.MessageClassifications.Count > 0);

            unsupported = CheckCondition(unsupported, "NotSentToMe", () => exConditionList.NotSentToMe);
            unsupported = CheckCondition(unsupported, "SentCcMe", () => exConditionList.SentCcMe);
            unsupported = CheckCondition(unsupported, "SendOnlyToMe", () => exConditionList.SentOnlyToMe);
            unsupported = CheckCondition(unsupported, "SendToMe", () => exConditionList.SentToMe);
            unsupported = CheckCondition(unsupported, "SendToOrCcMe", () => exConditionList.SentToOrCcMe);

            unsupported = CheckCondition(unsupported, "WithinDateRange", () => exConditionList.WithinDateRange != null && (exConditionList.WithinDateRange.Start.HasValue || exConditionList.WithinDateRange.End.HasValue));
            unsupported = CheckCondition(unsupported, "WithinSizeRange", () => exConditionList.WithinSizeRange != null && (exConditionList.WithinSizeRange.MinimumSize.HasValue || exConditionList.WithinSizeRange.MaximumSize.HasValue));

            // containType is printed by its enum name, so the text reads " (Unsupported And:
            // Sensitivity, IsSigned)" or " (Unsupported AndNot: ...)".
            if (!string.IsNullOrEmpty(unsupported))
            {
                unsupported = $" (Unsupported {containType}: {unsupported})";
            }
        }

        /// <summary>
        /// Resolves every address to SMTP before building the condition. An address that cannot be
        /// resolved becomes an empty string: a leading empty one leaves no mark, while a later one
        /// leaves a trailing ';'.
        /// </summary>
        private void AddEmailConditions(EmailAddressCollection emailAddressList, List<ZaltaVexContentFilter.Condition> iwsConditionList, int headerType, ZaltaVexContentFilter.ContainType containType)
        {
            var addresses = new StringList();
            foreach (EmailAddress address in emailAddressList)
            {
                addresses.Add(ResolveAddress(address));
            }
            AddConditions(addresses, iwsConditionList, headerType, containType);
        }

        /// <summary>
        /// Joins all non-empty HTML-encoded strings with ';' into one condition. Example: "a&amp;b"
        /// and "c" give "a&amp;amp;b;c". A null or empty list, or one whose joined result is empty,
        /// adds nothing.
        /// </summary>
        private static void AddConditions(StringList exStrings, List<ZaltaVexContentFilter.Condition> iwsConditionList, int headerType, ZaltaVexContentFilter.ContainType containType)
        {
            if (exStrings == null || exStrings.Count == 0)
            {
                return;
            }

            var extractedStrings = string.Empty;
            foreach (var piece in exStrings)
            {
                if (!string.IsNullOrEmpty(extractedStrings))
                {
                    extractedStrings += ";";
                }
                extractedStrings += HttpUtility.HtmlEncode(piece);
            }

            if (string.IsNullOrEmpty(extractedStrings))
            {
                return;
            }

            ZaltaVexContentFilter.Condition iwsCondition = new ZaltaVexContentFilter.Condition
            {
                And = 1,
                HeaderType = headerType,
                ContainType = (int)containType,
                Contain = extractedStrings
            };
            iwsConditionList.Add(iwsCondition);
        }

        /// <summary>
        /// Runs check and, when it returns true, appends actionName to the comma-separated list.
        /// Example: "" then "Assign Categories" gives "Assign Categories"; adding "SMS Alert" gives
        /// "Assign Categories, SMS Alert".
        /// </summary>
        private static string CheckCondition(string appendix, string actionName, Func<bool> check)
        {
            if (check.Invoke())
            {
                if (!string.IsNullOrEmpty(appendix))
                {
                    appendix += ", ";
                }
                appendix += actionName;
            }
            return appendix;
        }


        /// <summary>
        /// A missing importance means no priority; High, Normal and Low map one to one, and any
        /// other value is logged and also treated as no priority.
        /// </summary>
        private static int ImportanceToPriority(Importance? importance)
        {
            if (!importance.HasValue)
            {
                return (int)ZaltaVexMessagePriority.PRIORITY_NONE;
            }

            switch (importance.Value)
            {
                case Importance.High: return (int)ZaltaVexMessagePriority.PRIORITY_HIGH;
                case Importance.Normal: return (int)ZaltaVexMessagePriority.PRIORITY_NORMAL;
                case Importance.Low: return (int)ZaltaVexMessagePriority.PRIORITY_LOW;
                default:
                    m_log.WriteLog(LogLevel.ERROR, $"Cannot convert unknown importance {importance.Value} to ZaltaVex priority");
                    return (int)ZaltaVexMessagePriority.PRIORITY_NONE;
            }
        }

        /// <summary>
        /// Builds the target folder path for a rule's copy or move action by walking up the parent
        /// chain, binding once per level, and joining names with '/'. Any failure at a level
        /// returns an empty string for that level.
        /// </summary>
        private string GetFolder(FolderId folderId, Dictionary<string, ZaltaVexFolderType> folderTypeMap)
        {
            if (folderId == null)
            {
                return string.Empty;
            }

            try
            {
                var folder = ExchangeConnector.BackoffCall(() => Folder.Bind(m_service, folderId));
                if (folder == null)
                {
                    m_log.WriteLog(LogLevel.ERROR, $"Failed to bind folder ID = {folderId}");
                    return string.Empty;
                }

                // A folder without a FolderClass yields an empty name. Because an empty parent
                // prefix makes the child return its own name alone, the path begins below the
                // nearest such ancestor.
                if (folder.FolderClass == null)
                {
                    return string.Empty;
                }

                // Folders found in folderTypeMap by UniqueId are named by their mapped type; all
                // others use Unspecified and FolderMapping decides the name from the display name.
                var iwsFolderType = folderTypeMap.ContainsKey(folder.Id.UniqueId) ? folderTypeMap[folder.Id.UniqueId] : ZaltaVexFolderType.Unspecified;

                var iwsName = FolderMapping.GetDefaultIwName(iwsFolderType, folder.DisplayName);
                if (folder.ParentFolderId == null)
                {
                    return iwsName;
                }

                // The recursion ends at a folder with no parent, one without a FolderClass, or one
                // that fails to bind.
                string prefix = GetFolder(folder.ParentFolderId, folderTypeMap);
                if (string.IsNullOrEmpty(prefix))
                {
                    return iwsName;
                }

                // Example: a parent that resolves to "Inbox" and a child named "Projects" give
                // "Inbox/Projects".
                return string.Join(Path.AltDirectorySeparatorChar.ToString(), new string[] { prefix, iwsName });
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, $"Attempt to bind folder with ID={folderId} failed with error: {e.Message}. Folder name not provided");
                return string.Empty;
            }
        }

        /// <summary>
        /// Resolves each address to SMTP, HTML-encodes it and joins the results with ';'; a null
        /// collection gives an empty string, and unresolved addresses add empty pieces.
        /// </summary>
        private string GetAddressListStr(EmailAddressCollection addressList)
        {
            if (addressList == null)
            {
                return string.Empty;
            }

            var addrStr = string.Empty;
            foreach (EmailAddress address in addressList)
            {
                if (!string.IsNullOrEmpty(addrStr))
                {
                    addrStr += ";";
                }
                addrStr += HttpUtility.HtmlEncode(ResolveAddress(address));
            }
            return addrStr;
        }
    }
}
