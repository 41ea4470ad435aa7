/*
 * Computes folder changes once, in the constructor. It walks the IMAP folder tree recursively,
 * then the document folders, comparing each folder Id against the '|'-separated Ids of the
 * previous sync state. Known Ids that are not skipped go to AlreadyMigratedFolderList, and new
 * ones become create changes. Previous Ids that no pass removed become delete changes. Every
 * visited Id, including those of skipped folders, is collected for SyncState. Shared folders are
 * not migrated; they are recorded in the settings' subscribed-folder list for the impersonated
 * user. MoreChangesAvailable is always false.
 */
using Zaltavex.ExchangeMigratorDefs;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Items;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;
using Zaltavex.ZaltavexUtils.Log;
using ImapX;
using ImapX.Collections;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zaltavex.ExchangeMigratorLib.Interfaces;

namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    public class ImapFolderChangeCollection : ChangeCollectionBase<ImapFolderChange>
    {
        private readonly Logger.Helper m_log = new Logger.Helper(nameof(ImapFolderChangeCollection));
        private readonly CommonFolderCollection m_imapFolderCollection;
        // this list keeps track of already migrated folders
        public List<IFolder> AlreadyMigratedFolderList { get; } = new List<IFolder>();
        // the IDs of all folders found, subfolders included: the next run's old sync state
        private readonly List<string> m_folderIds = new List<string>();
        private ImapService m_service;
        private readonly IImapFolderInfo m_imapFolderInfo;

        public ImapFolderChangeCollection(string masterObject, CommonFolderCollection folders, ImapService service,
            string oldSyncState, IImapFolderInfo folderInfo)
        {
            m_imapFolderCollection = folders;
            m_service = service;
            m_oldSyncState = oldSyncState;
            m_imapFolderInfo = folderInfo;

            // With no collection, no changes are produced and SyncState stays null.
            if (m_imapFolderCollection == null)
            {
                m_log.WriteLog(LogLevel.INFORMATION, $"Skipping collection analysis. Collection is null");
                return;
            }

            // split folder IDs into array
            var oldFolderSync = m_oldSyncState == null ? new string[0] : m_oldSyncState.Split('|');

            // convert array with folder IDs to generic list
            var existingFolderList = new List<string>(oldFolderSync);
            // The master object's prefix, compared case-insensitively, switches to public-folder
            // mode. In that mode only public folders are kept; otherwise only non-public ones are
            // kept.
            var publicFolderLookup = masterObject.StartsWith("keriopublicfolders@", StringComparison.OrdinalIgnoreCase);
            m_log.WriteLog(LogLevel.INFORMATION, "Old FolderSyncState = " + m_oldSyncState);

            // Both passes must run before the delete loop, because deletions are whatever previous
            // Ids neither pass removed from existingFolderList.
            ProcessFolderCollection(m_imapFolderCollection, publicFolderLookup, existingFolderList);

            foreach (var documentFolder in m_imapFolderCollection.DocumentFolderList)
            {
                // A document folder is wrapped around an ImapFolder, so its Id is built the same
                // way as for tree folders.
                ProcessFolder(documentFolder, publicFolderLookup, existingFolderList, new ZaltaVexDocumentFolder(new ImapFolder(documentFolder, m_service)));
            }

            // delete folders that weren't found on server
            foreach (var folder in existingFolderList)
            {
                // Empty segments, for example from a trailing '|', are ignored rather than turned
                // into delete changes.
                if (!string.IsNullOrEmpty(folder))
                {
                    m_log.WriteLog(LogLevel.INFORMATION, "Folder " + folder + " removed");
                    var tmpChange = new ImapFolderChange();
                    tmpChange.InitDelete(folder);
                    m_itemList.Add(tmpChange);
                }
            }
        }

        public override string SyncState
        {
            get
            {
                if (m_imapFolderCollection == null)
                {
                    return null;
                }

                // Ids "u/Inbox" and "u/Sent" give "u/Inbox|u/Sent"; when no folders were visited,
                // the result is null rather than an empty string.
                var syncState = string.Join("|", m_folderIds);
                return string.IsNullOrEmpty(syncState) ? null : syncState;
            }
        }

        public override bool MoreChangesAvailable => false;

        #region Private Methods

        /// <summary>
        /// Depth-first: each parent is processed before its subfolders, so parents come first in
        /// both the change list and the sync state.
        /// </summary>
        private void ProcessFolderCollection(FolderCollection folderCollection, bool publicFolderLookup, List<string> existingFolderList)
        {
            if (folderCollection == null)
            {
                return;
            }

            foreach (var folder in folderCollection)
            {
                ProcessFolder(folder, publicFolderLookup, existingFolderList, new ImapFolder(folder, m_service));
                ProcessFolderCollection(folder.SubFolders, publicFolderLookup, existingFolderList);
            }
        }

        /// <summary>
        /// The Id is recorded before the skip check, so skipped folders still appear in the next
        /// sync state. Removing it from existingFolderList keeps a skipped folder from producing a
        /// delete change.
        /// </summary>
        private void ProcessFolder(Folder folder, bool publicFolderLookup, List<string> existingFolderList, IFolder imapFolder) {
            m_folderIds.Add(imapFolder.Id);
            if (SkipFolder(publicFolderLookup, folder)) {
                existingFolderList.Remove(imapFolder.Id);
                return;
            }

            m_log.WriteLog(LogLevel.WARNING, "Found folder " + folder.Path);
            if (existingFolderList.Contains(imapFolder.Id))
            {
                m_log.WriteLog(LogLevel.INFORMATION,
                    "Folder " + folder.Name + " already migrated to ZaltaVex");
                existingFolderList.Remove(imapFolder.Id);
                AlreadyMigratedFolderList.Add(imapFolder);
            }
            else
            {
                var tmpChange = new ImapFolderChange();
                tmpChange.InitCreate(imapFolder);
                m_itemList.Add(tmpChange);
                m_log.WriteLog(LogLevel.INFORMATION, "Folder " + folder.Name + " added to change collection");
            }
        }

        /// <summary>
        /// The path is converted to the OS directory separator. Each user's list keeps only the
        /// outermost folders. For example, with "A\B" listed, adding "A" removes "A\B" and adds
        /// "A", and a later "A\B\C" is skipped.
        /// </summary>
        private void RememberSubscribedFolder(Folder folder)
        {
            var subscribedFolder = m_imapFolderInfo.GetSubscribedFolder(
                folder.Path.Replace(m_service.ImapPathDelimiter, System.IO.Path.DirectorySeparatorChar),
                folder.Flags);
            if (null == subscribedFolder || string.IsNullOrEmpty(subscribedFolder.Owner))
            {
                m_log.WriteLog(LogLevel.WARNING,
                    $"Shared folder {folder.Path} skipped. SubscribedFolder instance not created or owner is unknown");
                return;
            }

            if (!MigratorSettings.Instance.SubscribedFolderList.ContainsKey(m_service.ImpersonatedUser))
            {
                MigratorSettings.Instance.SubscribedFolderList.Add(m_service.ImpersonatedUser, new List<ISubscribedFolder>());
            }

            // The index advances only when nothing is removed, so after RemoveAt the entry that
            // shifted into slot i is checked next.
            for (var i = 0; i < MigratorSettings.Instance.SubscribedFolderList[m_service.ImpersonatedUser].Count;)
            {
                if (subscribedFolder.Path.StartsWith(MigratorSettings.Instance.SubscribedFolderList[m_service.ImpersonatedUser][i].Path))
                {
                    m_log.WriteLog(LogLevel.WARNING,
                        "Shared folder " + folder.Path + " skipped. Folder " + MigratorSettings.Instance.SubscribedFolderList[m_service.ImpersonatedUser][i].Path +
                        " will be subscribed instead");
                    return;
                }

                if (MigratorSettings.Instance.SubscribedFolderList[m_service.ImpersonatedUser][i].Path.StartsWith(subscribedFolder.Path))
                {
                    m_log.WriteLog(LogLevel.INFORMATION,
                        "Shared folder " + folder.Path + " owned by " + subscribedFolder.Owner +
                        " will be subscribed to " + m_service.ImpersonatedUser +
                        " at the end of migration instead of folder " +
                        MigratorSettings.Instance.SubscribedFolderList[m_service.ImpersonatedUser][i].Path);
                    // folder already in the list
                    MigratorSettings.Instance.SubscribedFolderList[m_service.ImpersonatedUser].RemoveAt(i);
                }
                else
                {
                    ++i;
                }
            }

            MigratorSettings.Instance.SubscribedFolderList[m_service.ImpersonatedUser].Add(subscribedFolder);
            m_log.WriteLog(LogLevel.INFORMATION, "Shared folder " + folder.Path + " owned by " +
                                                           subscribedFolder.Owner +
                                                           " will be subscribed to " + m_service.ImpersonatedUser +
                                                           " at the end of migration");
        }

        /// <summary>
        /// Checks run in this order: non-selectable folders, then shared folders, then the three
        /// skip flags, then the reserved store prefix and any public/private mismatch with the
        /// lookup mode. A folder counts as public by its path prefix or by a \Public flag matched
        /// case-insensitively.
        /// </summary>
        private bool SkipFolder(bool publicFolderLookup, Folder folder)
        {
            if (!folder.Selectable)
            {
                m_log.WriteLog(LogLevel.DEBUG, "Skipping non-selectable folder " + folder.Path);
                return true;
            }

            // A shared folder is skipped for migration, but it is first recorded so it can be
            // subscribed for the user at the end.
            if (m_imapFolderInfo.IsSharedFolder(folder.Path, folder.Flags))
            {
                RememberSubscribedFolder(folder);
                return true;
            }

            var folderIsPublicFolder = folder.Path.StartsWith(
                $"{m_imapFolderInfo.PublicFolderName}{m_service.ImapPathDelimiter}");

            var containsKerioMapi = folder.Path.StartsWith("__keriomapi__STORE") ||
                folder.Path.StartsWith($"Public Folders{m_service.ImapPathDelimiter}__keriomapi__STORE");

            foreach (var flag in folder.Flags)
            {
                var skipFolder = SkipFolder(flag, "\\KerioMapi", folder.Path) ||
                                 SkipFolder(flag, "\\KerioSearch", folder.Path) ||
                                 SkipFolder(flag, "\\Spam", folder.Path);
                if (skipFolder) return true;

                folderIsPublicFolder = folderIsPublicFolder || flag.Equals("\\Public", StringComparison.OrdinalIgnoreCase);
            }

            // check whether user's folder wasn't added to public list or vice versa
            if (containsKerioMapi || (publicFolderLookup && !folderIsPublicFolder) ||
                (!publicFolderLookup && folderIsPublicFolder))
            {
                m_log.WriteLog(LogLevel.DEBUG, "Skipping folder " + folder.Path);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Exact, case-sensitive comparison of a single flag.
        /// </summary>
        private bool SkipFolder(string flag, string skipFlag, string path)
        {
            if (flag.Equals(skipFlag))
            {
                m_log.WriteLog(LogLevel.DEBUG, "Skipping " + skipFlag + " folder " + path);
                return true;
            }

            return false;
        }

        #endregion // #region Private Methods
    }
}
