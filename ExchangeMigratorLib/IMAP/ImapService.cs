using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.KerioConnect;
using Zaltavex.ZaltavexUtils.Log;
using Zaltavex.ZaltavexUtils.Parsers;
using ImapX;
using ImapX.Collections;
using ImapX.Enums;
using ImapX.EncodingHelpers;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex;
using System.IO;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;
using Zaltavex.ExchangeMigratorDefs.Enums;

namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    public class ImapService : Zaltavex.ExchangeMigratorDefs.Interfaces.IService, IDisposable
    {
        private Zaltavex.ExchangeMigratorLib.IMAP.IwImapClient m_imapClient;

        private readonly Logger.Helper m_log;

        private ImapFolderChangeCollection m_folderChangeCollection;

        private IUserProvider m_userProvider;

        private Dictionary<string, ITargetFolder> m_archiveFolderTree;

        public string ImpersonatedUser { get; private set; }

        public ImapX.Capability ServerCapabilities { get { return m_imapClient.Capabilities; } }

        public char ImapPathDelimiter { get { return m_imapClient.ImapPathDelimiter; } }

        /// <summary>
        ///  Vendor specific IMAP info. Can be null when not correctly initialized.
        /// </summary>
        public ExchangeMigratorLib.Interfaces.IImapFolderInfo FolderInfo { get; }

        /// <summary>
        /// Creates instance of IMAP service.
        /// </summary>
        /// <param name="imapClient">IMAP client to wrap in this service instance.</param>
        public ImapService(Zaltavex.ExchangeMigratorLib.IMAP.IwImapClient imapClient)
        {
            m_log = new Logger.Helper("ImapService-" + imapClient.Host);

            m_imapClient = imapClient;
            m_archiveFolderTree = new Dictionary<string, ITargetFolder>();

            // Kerio is checked before ZaltaVex. With neither, the provider and FolderInfo stay
            // null, and user-provider calls fall back to their defaults.
            if (m_imapClient.Capabilities.Kerio)
            {
                m_userProvider = new KerioUserProvider();
                FolderInfo = new KerioFolderInfo();
            }
            else if (m_imapClient.Capabilities.ZaltaVex)
            {
                m_userProvider = new ZaltaVex.ZaltaVexUserProvider();
                FolderInfo = new ZaltaVexFolderInfo();
            }
            else
            {
                m_log.WriteLog(LogLevel.Fatal, "Remote IMAP server is not ZaltaVex neither Kerio");
                m_userProvider = null;
                FolderInfo = null;
            }
            m_log.WriteLog(LogLevel.Fatal, "Created");
        }

        /// <summary>
        /// Binds to folder with specified path
        /// </summary>
        /// <param name="folderId">Path to folder to bind to</param>
        /// <returns>Folder (wrapped as ImapFolder/IFolder) with specified path or null if binding has failed</returns>
        public IFolder Bind(string folderId)
        {
            m_log.WriteLog(LogLevel.Verbose, "Requested bind to folder " + folderId);

            // IndexOf returns -1 when the id has no delimiter, and Math.Max turns that into
            // Substring(0, 0). The empty user name then raises ArgumentException. For "user/INBOX"
            // with '/' as delimiter the user part is "user".
            string username = folderId.Substring(0, Math.Max(0, folderId.IndexOf(ImapPathDelimiter)));
            if (String.IsNullOrEmpty(username))
            {
                throw new ArgumentException("Cannot bind to folder. Missing userId in " + folderId);
            }
            // Bind by path needs SyncFolderHierarchy to have run, since that is the only place
            // m_folderChangeCollection is assigned.
            if (m_folderChangeCollection == null)
            {
                m_log.WriteLog(LogLevel.Error, "Cannot bind to " + folderId + ". Sync folder hiearchy first");
                return null;
            }

            // The change collection is kept between calls and enumerated here. It is reset first
            // so the search starts from its first change.
            m_folderChangeCollection.Reset();

            foreach (ImapFolderChange folderChange in m_folderChangeCollection)
            {
                if (folderChange.Folder != null && folderChange.Folder.Id.Equals(folderId))
                {
                    m_log.WriteLog(LogLevel.Verbose, "Bound to folder " + folderId);
                    return folderChange.Folder;
                }
            }

            // Folders already migrated are not part of the enumerated changes, so they are
            // searched separately. Null is returned when neither list has the id.
            var folder = m_folderChangeCollection.AlreadyMigratedFolderList.Find((imapFolder) => imapFolder.Id.Equals(folderId));
            if (folder == null)
            {
                m_log.WriteLog(LogLevel.Error, "Folder " + folderId + " not found");
            }
            return folder;
        }

        /// <summary>
        /// Removes specified folder from IMAP server.
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public bool RemoveFolder(IFolder folder)
        {
            // Folders not of type ImapFolder are not removed and return false.
            ImapFolder imapFolder = folder as ImapFolder;
            if (imapFolder == null)
            {
                return false;
            }
            return imapFolder.Remove();
        }

        /// <summary>
        /// Binds to well known folder such as inbox, drafts or contacts
        /// </summary>
        /// <param name="folderName">Which well known folder to bind to</param>
        /// <returns>Bound folder (wrapped as ImapFolder/IFolder) or null when failed to bind to specified folder</returns>
        public IFolder Bind(WellKnownFolderName folderName)
        {
            m_log.WriteLog(LogLevel.Verbose, String.Format("Requested bind to folder {0}", folderName));
            IFolder folder = BindNoLog(folderName);
            if (folder == null)
            {
                m_log.WriteLog(LogLevel.Warning, String.Format("{0} is not supported by ImapService. Folder not bound", folderName));
            }
            return folder;
        }

        /// <summary>
        /// Binds to well known folder such as inbox, drafts or contacts. This method doesn't log any error.
        /// </summary>
        /// <param name="folderName">Which well known folder to bind to</param>
        /// <returns>Bound folder (wrapped as ImapFolder/IFolder) or null when failed to bind to specified folder</returns>
        public IFolder BindNoLog(WellKnownFolderName folderName)
        {
            switch (folderName)
            {
                case WellKnownFolderName.DeletedItems:
                    // Each call wraps the server folder in a new ImapFolder. Null means the server
                    // reported no such folder, or the name is not one of these five.
                    return (m_imapClient.Folders.Trash == null) ? null : new ImapFolder(m_imapClient.Folders.Trash, this);
                case WellKnownFolderName.Inbox:
                    return (m_imapClient.Folders.Inbox == null) ? null : new ImapFolder(m_imapClient.Folders.Inbox, this);
                case WellKnownFolderName.SentItems:
                    return (m_imapClient.Folders.Sent == null) ? null : new ImapFolder(m_imapClient.Folders.Sent, this);
                case WellKnownFolderName.Drafts:
                    return (m_imapClient.Folders.Drafts == null) ? null : new ImapFolder(m_imapClient.Folders.Drafts, this);
                case WellKnownFolderName.JunkEmail:
                    return (m_imapClient.Folders.Junk == null) ? null : new ImapFolder(m_imapClient.Folders.Junk, this);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Creates Imap folder tree based on folder tree list and list of folders' flags.
        /// </summary>
        /// <param name="pathElements">List of directories that should be created on Imap server as folders. Directories are separated with '/'.</param>
        /// <param name="getFolderFlagsList">Callback for obtaining flags for created folders. Flags are returned as list of tuple, each tuple
        /// contains folder name and its list of flags.</param>
        /// <returns></returns>
        public bool CreateFolderTree(List<string> pathElements, Func<int, List<string>, List<Tuple<string, List<string>>>> getFolderFlagsList, ZaltaVexFolderType folderType = ZaltaVexFolderType.Mail)
        {
            // pathElements must hold at least one element, because element 0 is read next.
            pathElements = pathElements.ConvertAll<string>((e) => e.Trim());
            // The archive tree is built in the ZaltaVex RCP archive only when the source is a
            // ZaltaVex IMAP server. For other sources the archive root gets the source appended,
            // as "<archive name>-<MigrationSource>", and is created as an ordinary mail folder.
            if (pathElements[0].Equals(MigratorSettings.Instance.ZaltavexServerArchiveImapName))
            {
                if (MigratorSettings.Instance.MigrationSource == MigrationSourceType.ImapServerZaltavex)
                {
                    return CreateArchiveFolderTree(pathElements);
                }
                else
                {
                    pathElements[0] = string.Format("{0}-{1}", pathElements[0], MigratorSettings.Instance.MigrationSource);
                }
            }
            // Normalization runs after the archive rename, so the suffixed name is normalized too.
            for (int i = 0; i < pathElements.Count; i++)
            {
                pathElements[i] = ImapFolder.NormalizeTargetImapFolderPath(pathElements[i]);
            }
            int index = 0;
            var folderCollection = GetLastExistingFolderCollection(m_imapClient.Folders, pathElements, ref index);
            // document folders are listed apart from the folder tree
            if (index >= pathElements.Count || m_imapClient.Folders.DocumentFolderList.Any(folder => ImapUTF7.Decode(folder.Path).Equals(string.Join(m_imapClient.ImapPathDelimiter.ToString(), pathElements), StringComparison.InvariantCultureIgnoreCase)))
            {
                m_log.WriteLog(LogLevel.Verbose, "Folder tree " + String.Join("/", pathElements.ToArray()) + " already exists.");
                return true;
            }

            // The callback runs only when something is missing. It receives the index of the first
            // missing element and the full path, and must return name/flags pairs for the elements
            // still to create.
            return CreateMailFolderTree(folderCollection, getFolderFlagsList.Invoke(index, pathElements), folderType);
        }

        /// <summary>
        /// Gets ACL (permission) for folder with specified path.
        /// </summary>
        /// <param name="folderPath">Path of folder for which to get permissions.</param>
        /// <returns>List of permission for specified folder. Can be empty if no permission was specified. Key of list is email names.</returns>
        public Dictionary<string, IFolderPermission> GetAcl(string folderPath)
        {
            return m_imapClient.GetAcl(folderPath);
        }


        /// <summary>
        /// Disposes resources used by this service instance. After calling this method, this service instance becomes unusable.
        /// </summary>
        public void Dispose()
        {
            // Logout and disconnect errors are logged, not thrown. m_imapClient is not cleared, so
            // a second Dispose tries again.
            if (m_imapClient != null)
            {
                try
                {
                    m_imapClient.Logout();
                    m_imapClient.Disconnect();
                    m_log.WriteLog(LogLevel.Verbose, "ImapClient disposed");
                }
                catch (Exception e)
                {
                    m_log.WriteLog(LogLevel.Error, "Attempt to logout and disconnect from IMAP failed. Error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Expands mailing list specified with its first parameter - list email address.
        /// </summary>
        /// <param name="sourceAddress">Email address of the mailing list.</param>
        /// <returns>List of members of the mailing list specified with its address. The members are specified as email address.
        /// Throws exception when mailing list is not found.</returns>
        public List<string> ExpandMailingList(string sourceAddress)
        {
            // Members come from the settings, not from the IMAP server.
            if (MigratorSettings.Instance.MailingListMemberList.ContainsKey(sourceAddress))
            {
                return MigratorSettings.Instance.MailingListMemberList[sourceAddress];
            }
            throw new Exception("Unknown mailing list: " + sourceAddress);
        }

        /// <summary>
        /// Reconnects to IMAP server and impresonates as current user.
        /// </summary>
        /// <returns>On success new IMAP service instance is returned. On failure, null is returned.</returns>
        public ImapService Reconnect()
        {
            // The current service and its connection are left untouched. The caller gets a
            // separate service on a fresh connection, or null.
            Zaltavex.ExchangeMigratorLib.IMAP.IwImapClient client = new Zaltavex.ExchangeMigratorLib.IMAP.IwImapClient(m_imapClient);

            if (!client.Connect())
            {
                return null;
            }
            if (!client.Login() || !client.Impersonate(ImpersonatedUser))
            {
                client.Disconnect();
                return null;
            }

            // ImpersonatedUser is set after the constructor, so the new service does not run
            // Impersonate again.
            return new ImapService(client) { ImpersonatedUser = ImpersonatedUser };
        }

        /// <summary>
        /// Explores Public folder (folder common to all users) and returns their hierarchy.
        /// </summary>
        /// <returns>List of public folders. Currently only one folder is expected.</returns>
        public List<IFolder> ExplorePublicFolders()
        {
            List<IFolder> publicFolders = new List<IFolder>();
            try
            {
                // each folder contains its together with its subfolders. Folder tree then can be traversed as tree
                foreach (ImapX.Folder folder in m_imapClient.Folders)
                {
                    // The public root is the first non-selectable folder with the vendor's public
                    // folder name. If FolderInfo is null, the resulting exception is caught below
                    // and an empty list is returned.
                    if (!folder.Selectable && folder.Name.Equals(FolderInfo.PublicFolderName))
                    {
                        m_log.WriteLog(LogLevel.Fatal, "Found public folder root " + folder.Path + " as user " + ImpersonatedUser);
                        publicFolders.Add(new ImapFolder(folder, this));
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.Error, "Attempt to explore public folders failed. Error: " + e.Message);
            }

            return publicFolders;
        }

        /// <summary>
        /// Gets folder id for special folder (those accessible through WellKnownFolderName), such as inbox, contacts, etc.
        /// </summary>
        /// <param name="folderName">WellKnownFolderName of the folder.</param>
        /// <returns>Folder ID of specified folder.</returns>
        public string GetFolderId(WellKnownFolderName folderName)
        {
            // The id depends on ImpersonatedUser, which is null until Impersonate succeeds.
            return ImapFolder.GetFolderId(folderName, ImpersonatedUser, FolderInfo);
        }

        /// <summary>
        /// Impersonates specified user. After calling this method, all subsequent calls assume this service instance is impersonated as
        /// specified user.
        /// </summary>
        /// <param name="idType">Type of impersonification. Only SmtAddress is supported</param>
        /// <param name="itemId">Actual user's email</param>
        /// <exception cref="ImpersonificationException">Thrown when user cannot be impersonated. Probably due to user not existing</exception>
        public void Impersonate(ConnectingIdType idType, string itemId)
        {
            if (idType != ConnectingIdType.SmtpAddress)
            {
                throw new ArgumentException("Only impersonification with SmtAddress ID is supported");
            }

            var idSplit = itemId.Split('@');
            // itemId must be exactly local@domain with a domain in FoundDomains.
            if (idSplit.Length != 2 || !MigratorSettings.Instance.FoundDomains.ContainsKey(idSplit[1]))
            {
                throw new ArgumentException("Invalid itemId=" + itemId + " provided");
            }
            // the Kerio public folders (master object keriopublicfolders@domain) are read as the domain's public folder admin
            var kerioPublicFolderAdmin = MigratorSettings.Instance.KerioPublicFolderAdminList.FirstOrDefault(admin => ServerCapabilities.Kerio && idSplit[0].Equals("keriopublicfolders") && admin.Key.Equals(idSplit[1]));
            // The mapped address is what is stored in ImpersonatedUser and compared on the next
            // call.
            itemId = kerioPublicFolderAdmin.Value == null ? itemId : kerioPublicFolderAdmin.Value + "@" + kerioPublicFolderAdmin.Key;

            // check if we are reconnecting to server we were previously impersonated as

            if (!string.IsNullOrEmpty(ImpersonatedUser)) // already impersonated as some user
            {
                // The comparison is ordinal and case-sensitive. An address differing only in case
                // therefore causes a full reconnect.
                if (itemId.Equals(ImpersonatedUser))
                {
                    m_log.WriteLog(LogLevel.Verbose, "Already impersonated as " + itemId);
                    return; // early out, requested impersonification is same as current, no need to reconnect
                }
                m_log.WriteLog(LogLevel.Verbose, "Impersonated as " + ImpersonatedUser + ", but we need " + itemId);
                if (m_imapClient != null)
                {
                    // The settings are copied out first because the old client is logged out and
                    // replaced by a new instance built from them.
                    string host = m_imapClient.Host;
                    Zaltavex.ExchangeMigratorLib.IMAP.IwImapClient.AuthenticationType authType = m_imapClient.AuthType;
                    string userName = m_imapClient.UserName;
                    string password = m_imapClient.Password;
                    int port = m_imapClient.Port;
                    bool useTls = m_imapClient.UseTls;
                    bool validate = m_imapClient.Validate;
                    Zaltavex.ExchangeMigratorLib.IMAP.IwImapClient.ETargetType assumedType = m_imapClient.TargetType;
                    try
                    {
                        m_imapClient.Logout();
                        m_imapClient.Disconnect();
                    }
                    catch (Exception e)
                    {
                        m_log.WriteLog(LogLevel.Error, String.Format("Attempt to logout and disconnect from IMAP failed. Error: {0}", e));
                    }
                    // m_userProvider and FolderInfo keep the values chosen from the first client's
                    // capabilities. They are not re-evaluated for the new client.
                    m_imapClient = new Zaltavex.ExchangeMigratorLib.IMAP.IwImapClient(assumedType, host, port, useTls, validate);
                    m_imapClient.AuthType = authType;
                    m_imapClient.UserName = userName;
                    m_imapClient.Password = password;

                    // when authentication type is oauth, client should already have access token, so new one is not needed
                    bool success = this.m_imapClient.Connect() && this.m_imapClient.Login();
                    // A failed reconnect throws, and ImpersonatedUser still names the previous
                    // user.
                    if (!success) // we should be able to connect because we were initially connected successfully to this host
                    {
                        throw new Exception("Connection failed");
                    }
                }
            }

            // ImpersonatedUser is only updated after the server accepts the impersonation.
            if (!m_imapClient.Impersonate(itemId))
            {
                throw new ImpersonificationException(itemId);
            }
            ImpersonatedUser = itemId;

            if (m_archiveFolderTree == null)
            {
                m_archiveFolderTree = new Dictionary<string, ITargetFolder>();
            }
            DumpFolderCollection(m_imapClient.Folders);
        }

        /// <summary>
        /// Sync folder hierarchy.
        /// </summary>
        /// <param name="syncState">State from which the sync should begin</param>
        /// <returns>Folder change collection representing changes in folder hierarchy from syncState value</returns>
        public IChangeCollection<IFolderChange> SyncFolderHierarchy(string masterObject, string syncState)
        {
            foreach (var documentFolder in m_imapClient.Folders.DocumentFolderList)
            {
                m_log.WriteLog(LogLevel.Verbose, "Document folder " + documentFolder.Path + " flags: "
                    + String.Join(", ", documentFolder.Flags));
            }

            // Each call replaces the collection used by Bind(string).
            this.m_folderChangeCollection = new ImapFolderChangeCollection(masterObject, m_imapClient.Folders, this, syncState, FolderInfo);
            return this.m_folderChangeCollection;
        }

        public IChangeCollection<IItemChange> SyncFolderItems(IFolder folder, string syncState)
        {
            // Only ImapFolder and ZaltaVexDocumentFolder can be synced; any other IFolder throws.
            var imapFolder = folder as ImapFolder;
            if (imapFolder != null)
            {
                return imapFolder.SyncItems(syncState);
            }
            else if (folder is ZaltaVexDocumentFolder)
            {
                return ((ZaltaVexDocumentFolder)folder).SyncItems(syncState);
            }
            throw new InvalidOperationException("folder must be ImapFolder or ZaltaVexDocumentFolder");

        }

        public void ExpandPublicFolders(out string message)
        {
            bool publicFoldersExpanded = false;

            foreach (var kerioPublicFolderAdmin in MigratorSettings.Instance.KerioPublicFolderAdminList)
            {
                MigratedDomain domain;
                if (!MigratorSettings.Instance.FoundDomains.TryGetValue(kerioPublicFolderAdmin.Key, out domain))
                {
                    m_log.WriteLog(LogLevel.Error, "Domain " + kerioPublicFolderAdmin.Key + " not found. Skipping public folder expansion for this domain");
                    continue;
                }
                // Domains with nothing selected are skipped unless CreateEmptyDomains is set. The
                // same rule applies to the ZaltaVex groups below.
                if (domain.SelectedItems.Count == 0 && !MigratorSettings.Instance.CreateEmptyDomains)
                {
                    m_log.WriteLog(LogLevel.Verbose, "Domain " + kerioPublicFolderAdmin.Key + " not selected for migration. Skipping public folder expansion for this domain");
                    continue;
                }
                try
                {
                    string adminEmail = kerioPublicFolderAdmin.Value + "@" + kerioPublicFolderAdmin.Key;
                    // Impersonate switches this service's own connection. After the loop the
                    // service stays impersonated as the last admin processed.
                    this.Impersonate(ConnectingIdType.SmtpAddress, adminEmail);
                    var publicFolders = this.ExplorePublicFolders();
                    if (publicFolders.Count > 1)
                    {
                        m_log.WriteLog(LogLevel.Error, "Only one public folder expected in ExpandPublicFolders()");
                    }
                    // Only the first public folder is enqueued, as keriopublicfolders@domain,
                    // which Impersonate maps back to the admin.
                    foreach (var publicFolder in publicFolders)
                    {
                        MigratedPublicFolder migratedPublicFolder = new MigratedPublicFolder("keriopublicfolders", kerioPublicFolderAdmin.Key, "keriopublicfolders@" + kerioPublicFolderAdmin.Key, null,
                            new Dictionary<string, string>());
                        Logger.Instance.WriteLog(LogLevel.Verbose, "Adding public folder " + publicFolder.DisplayName);
                        domain.SelectedItems.Add(migratedPublicFolder);
                        publicFoldersExpanded = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    // A failure in one domain is logged and the remaining domains are still
                    // processed.
                    m_log.WriteLog(LogLevel.Error, "Unable to explore public folders in domain " + kerioPublicFolderAdmin.Key + ", because: " + e.Message);
                }
            }
            // ZaltaVex source: the groupware-shared groups ZaltaVexFindUsersAndDomains found
            foreach (var iwPublicFolders in MigratorSettings.Instance.IwPublicFolderList)
            {
                if (MigratorSettings.Instance.FoundDomains.TryGetValue(iwPublicFolders.Key, out MigratedDomain iwDomain) && (iwDomain.SelectedItems.Count > 0 || MigratorSettings.Instance.CreateEmptyDomains))
                {
                    iwDomain.SelectedItems.AddRange(iwPublicFolders.Value);
                    publicFoldersExpanded = true;
                }
            }
            message = publicFoldersExpanded ? "Public folders enqueued for migration" : "None public folder has been enqueued for migration";
        }

        public ExchangeMigratorLib.Interfaces.ITargetFolder GetTargetFolder(string imapPath)
        {
            // Both '\\' and '/' are accepted as separators in the incoming path.
            List<string> pathList = new List<string>(imapPath.Split('\\', '/'));
            pathList = pathList.ConvertAll<string>((e) => e.Trim());
            if (!string.IsNullOrEmpty(MigratorSettings.Instance.ZaltavexServerArchiveImapName)
                && imapPath.StartsWith(MigratorSettings.Instance.ZaltavexServerArchiveImapName))
            {
                if (MigratorSettings.Instance.MigrationSource == MigrationSourceType.ImapServerZaltavex)
                {
                    if (!ConvertImapPathToRcpPath(pathList))
                    {
                        return null;
                    }
                    // Archive folders are cached by RCP path. On a cache miss the folder is
                    // checked on the target and cached only if it exists.
                    string fullPath = RcpUtils.SlashTarget(string.Join("/", pathList));
                    if (m_archiveFolderTree.ContainsKey(fullPath))
                    {
                        return m_archiveFolderTree[fullPath];
                    }
                    else // try to bind to archive folder
                    {
                        ArchiveFolder archiveFolder = new ArchiveFolder(fullPath);
                        if (archiveFolder.Exists())
                        {
                            m_archiveFolderTree.Add(archiveFolder.TargetPath, archiveFolder);
                            return archiveFolder;
                        }

                        return null;
                    }                    
                }
                else
                {
                    // Same archive-root renaming as in CreateFolderTree, so lookups find folders
                    // created there.
                    pathList[0] = string.Format("{0}-{1}", pathList[0], MigratorSettings.Instance.MigrationSource);
                }
            }

            for (int i = 0; i < pathList.Count; i++)
            {
                // Each element is normalized the same way as at creation and then encoded before
                // being joined with the server delimiter for Find.
                pathList[i] = Conversions.EncodeModifiedBase64(ImapFolder.NormalizeTargetImapFolderPath(pathList[i]));
            }
            imapPath = String.Join(string.Format("{0}", m_imapClient.ImapPathDelimiter), pathList);

            return GetFolder(imapPath);
        }

        public ImapFolder GetFolder(string path)
        {
            // Backslashes are rewritten to the server delimiter before the lookup.
            path = path.Replace('\\', ImapPathDelimiter);
            ImapX.Folder imapFolder = m_imapClient.Folders.Find(path);
            if (imapFolder == null)
            {
                m_log.WriteLog(LogLevel.Verbose, "Folder with IMAP path=" + path + " not found");
            }
            return (imapFolder != null) ? new ImapFolder(imapFolder, this) : null;
        }

        /// <summary>
        /// Expands group by SID and returns list of members' SIDs.
        /// </summary>
        /// <param name="sourceSID">Group SID</param>
        /// <returns>List of members' SIDs.</returns>
        public List<string> ExpandGroup(string sourceSID)
        {
            return HandleInUserProvider("expand group",
                () => m_userProvider.ExpandGroup(sourceSID),
                () => new List<string>());
        }

        /// <summary>
        /// Gets user's vCard specified by user domain and user name (email without domain)
        /// </summary>
        /// <param name="userDomainName"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public string GetUserVCard(string userDomainName, string companyContactId, string userId)
        {
            return HandleInUserProvider("get user's vcard",
                () => m_userProvider.GetUserVCard(userDomainName, companyContactId, userId),
                () => string.Empty);
        }

        public HashSet<string> GetGalMembers(string domainName)
        {
            // For a known domain the stored set itself is returned, so changes to it alter the
            // settings. An unknown domain gets a new empty set.
            if (MigratorSettings.Instance.KerioGalMembers.ContainsKey(domainName))
            {
                return MigratorSettings.Instance.KerioGalMembers[domainName];
            }

            return new HashSet<string>();
        }

        public List<Category> GetCategories()
        {
            return null;
        }

        public void SetCategories(List<Category> categories)
        {
            m_imapClient.SetCategories(categories);
        }

        // prints whole folder tree as it is on IMAP server
        private void DumpFolderCollection(ImapX.Collections.FolderCollection collection)
        {
            if (collection == null)
            {
                return;
            }
            foreach (var folder in collection)
            {
                m_log.WriteLog(LogLevel.Verbose, folder.Path + " flags: " + String.Join(", ", folder.Flags));
                // Recurses through every level and logs each folder's path and flags.
                DumpFolderCollection(folder.SubFolders);
            }
        }

        /// <summary>
        /// Runs the handler only when a user provider exists. Otherwise it logs and returns
        /// defaultHandler's value, which is an empty list or empty string for the callers here.
        /// </summary>
        private ResultType HandleInUserProvider<ResultType>(string actionDescr, Func<ResultType> handler, Func<ResultType> defaultHandler)
        {
            if (m_userProvider == null)
            {
                m_log.WriteLog(LogLevel.Error, "User provider is null. Cannot " + actionDescr + ".");
                return defaultHandler();
            }

            return handler();
        }

        /// <summary>
        /// Walks the server tree one level per call. On return, indexOfNotFound counts the leading
        /// path elements that already exist, and the collection returned is where the first missing
        /// element would go. Example: for ["user", "INBOX", "Work"], where the server has
        /// user/INBOX but no Work, indexOfNotFound ends at 2 and INBOX's subfolders are returned.
        /// </summary>
        private ImapX.Collections.FolderCollection GetLastExistingFolderCollection(ImapX.Collections.FolderCollection folderList, List<string> pathElements, ref int indexOfNotFound)
        {
            // Callers start at 0 and the recursion only increments after a match, so this only
            // fires if a caller passes an index beyond the list.
            if (indexOfNotFound > pathElements.Count)
            {
                // this should never happen. GetLastExistingFolderCollection is called recursively. indexOfNotFound should index inside of pathElements and be valid
                throw new Exception(String.Format("Path index {0} is greater than element count {1}", indexOfNotFound, pathElements.Count));
            }

            if (indexOfNotFound == pathElements.Count)
            {
                return folderList;
            }

            foreach (var folder in folderList)
            {
                string[] splitPath = folder.Path.Split(m_imapClient.ImapPathDelimiter);
                // Folders whose path is shorter than the current depth cannot match and are
                // skipped.
                if (indexOfNotFound < splitPath.Length)
                {
                    // Only the segment at the current depth is compared, because each folder's
                    // Path holds the whole path. It is decoded from IMAP modified UTF-7 and
                    // compared case-insensitively.
                    if (ImapUTF7.Decode(splitPath[indexOfNotFound]).Equals(pathElements[indexOfNotFound], StringComparison.InvariantCultureIgnoreCase))
                    {
                        ++indexOfNotFound; // current folder exist

                        return GetLastExistingFolderCollection(folder.SubFolders, pathElements, ref indexOfNotFound);
                    }
                }
            }
            return folderList;
        }

        // returns first element, which does not exists
        private int GetLastExistingFolder(ref ImapX.Collections.FolderCollection folderList, List<Tuple<string, List<string>>> treeElements, out string path)
        {
            path = folderList.ParentPath;

            for (int i = 0; i < treeElements.Count; ++i)
            {
                // search subFolders for name of folder, which name we want to create
                ImapX.Folder folder = folderList.FirstOrDefault((candidate) => candidate.Name.Equals(treeElements[i].Item1, StringComparison.InvariantCultureIgnoreCase));
                // when we don't find folder we want to create, this is last existing folder
                if (folder == null)
                {
                    return i;
                }
                // Path.Combine may insert '\\', so the separator is rewritten to the server
                // delimiter.
                path = System.IO.Path.Combine(path, treeElements[i].Item1).Replace('\\', m_imapClient.ImapPathDelimiter);
                m_log.WriteLog(LogLevel.Fatal, "Folder " + path + " already exists.");
                folderList = folder.SubFolders;
            }
            return treeElements.Count;
        }

        /// <summary>
        /// Only the m_archiveFolderTree cache is consulted, not the target server. Returns the
        /// index of the first uncached element, with parent set to the deepest cached folder or
        /// null when the first element is uncached.
        /// </summary>
        private int GetLastExistingArchiveFolder(List<string> pathElementList, out ITargetFolder parent)
        {
            string fullPath = string.Empty;
            int index = 0;
            parent = null;
            for (; index < pathElementList.Count; ++index)
            {
                if (string.IsNullOrEmpty(fullPath))
                {
                    fullPath = pathElementList[index];
                }
                else
                {
                    fullPath = RcpUtils.SlashTarget(fullPath + "/" + pathElementList[index]);
                }
                if (!m_archiveFolderTree.ContainsKey(fullPath))
                {
                    m_log.WriteLog(LogLevel.Verbose, "Archive folder " + fullPath + " doesn't exist");
                    return index;
                }
                else
                {
                    parent = m_archiveFolderTree[fullPath];
                    m_log.WriteLog(LogLevel.Verbose, "Archive folder " + fullPath + " already exist");
                }
            }
            m_log.WriteLog(LogLevel.Verbose, "Whole archive folder path " + fullPath + " exists in target IWS");
            return index;
        }
        /// <summary>
        /// Transforms IMAP folder path into ZaltaVex's RCP archive backup folder structure
        /// </summary>
        /// <param name="pathElements">Path elements of IMAP path to archive folder</param>
        /// <returns>True when pathElements were modified, false otherwise</returns>
        private bool ConvertImapPathToRcpPath(List<string> pathElements)
        {
            if (String.IsNullOrEmpty(ImpersonatedUser))
            {
                m_log.WriteLog(LogLevel.Error, "Cannot create archive folder tree " + string.Join("/", pathElements) + ". User is not impersonated");
                return false;
            }
            var impersonatedUserSplit = ImpersonatedUser.Split('@');
            // The impersonated user must split into exactly local part and domain on '@'.
            if (impersonatedUserSplit.Length != 2)
            {
                m_log.WriteLog(LogLevel.Error, "Cannot create archive folder tree " + string.Join("/", pathElements) 
                    + ". Cannot split user " + ImpersonatedUser + " to user/domain");
                return false;
            }
            // first should be archive path, domain and user name
            if (pathElements.Count > 0 && pathElements[0].Equals(MigratorSettings.Instance.ZaltavexServerArchiveImapName))
            {
                pathElements.RemoveAt(0);
            }
            pathElements.Insert(0, MigratorSettings.Instance.ZaltavexServerArchivePath); // path to where RCP backup is sent
            pathElements.Insert(1, impersonatedUserSplit[1]);
            pathElements.Insert(2, impersonatedUserSplit[0]);
            return true;
        }

        private bool CreateArchiveFolderTree(List<string> pathElements)
        {
            if (!ConvertImapPathToRcpPath(pathElements))
            {
                return false;
            }
            int index = GetLastExistingArchiveFolder(pathElements, out var parent);
            if (index == pathElements.Count) // folder exists completely
            {
                return true; // nothing to do
            }
            
            // With the first element uncached, creation starts from the archive root of the target
            // user.
            if (parent == null) // we didn't find first archive subfolder, so RCP doesn't exist in tree
            {
                parent = new ArchiveFolder(string.Empty); // creates archive imap folder in target user root
            }

            // create rest of the folder structure
            for (; index < pathElements.Count; ++index)
            {
                m_log.WriteLog(LogLevel.Fatal, "Creating archive folder " + pathElements[index] + " in parent folder " + parent.TargetPath);
                parent = parent.CreateFolder(pathElements[index]);
                if (parent == null)
                {
                    return false;
                }
                // Dictionary.Add throws if TargetPath is already cached.
                m_archiveFolderTree.Add(parent.TargetPath, parent);
            }

            return true;
        }

        private bool CreateMailFolderTree(ImapX.Collections.FolderCollection folderList, List<Tuple<string, List<string>>> treeElements, ZaltaVexFolderType folderType)
        {
            int index = GetLastExistingFolder(ref folderList, treeElements, out string path);
            // create rest of the folder structure
            for (; index < treeElements.Count; ++index)
            {
                m_log.WriteLog(LogLevel.Fatal, "Creating mail folder " + treeElements[index].Item1 + " in parent folder " + path);
                // The new folder gets the flags from its tuple and the requested folder type. Each
                // later element is created inside the folder just made.
                var newFolder = folderList.Add(treeElements[index].Item1, treeElements[index].Item2, folderType);
                if (newFolder == null)
                {
                    m_log.WriteLog(LogLevel.Error, String.Format("Failed to create folder {0}, index {1}. Parent path: {2}",
                        treeElements[index].Item1, index, path));
                    // Folders created before the failure are left in place.
                    return false;
                }
                folderList = newFolder.SubFolders;
            }
            return true;
        }

    }
}
