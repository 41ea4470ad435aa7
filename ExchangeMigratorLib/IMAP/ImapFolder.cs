/*
 * Wraps one ImapX folder so it can serve as both a migration source and a migration target. As a
 * source, DownloadMessagesInfo fetches headers, flags, dates and sizes for a window of UIDs. The
 * window starts at a UID resumed from the previous sync state or from failed items, and the end of
 * the window is stored under the "uidnext" key of the new sync state. More changes are signalled
 * while that stored value is below the server's UIDNEXT. CreateItemWrapper then picks an email,
 * groupware or document wrapper from the folder class. As a target, the folder appends raw
 * messages, renames, removes and exposes ACL rights. InitMigration swaps in a reconnected service,
 * and FinalizeMigration disposes the service and leaves the reference null.
 */
using Zaltavex.ExchangeMigratorDefs;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Folders;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using static Zaltavex.ExchangeMigratorDefs.Items.Stats.Statistics;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Items;
using Zaltavex.ZaltavexUtils.Log;
using ImapX;
using ImapX.Collections;
using ImapX.Enums;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Folder = ImapX.Folder;

namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    public class ImapFolder : FolderBase<Folder, Message>, IFolder, ITargetFolder
    {
        /// <summary>
        /// Sync-state key that holds the resume UID; every other key in that state is an item UID
        /// string, which is how IsItemId tells them apart.
        /// </summary>
        private static readonly string uidnext = "uidnext";
        private readonly Logger.Helper m_log = new Logger.Helper(nameof(ImapFolder));
        /// <summary>
        /// Not readonly, because InitMigration replaces it with a reconnected instance and
        /// FinalizeMigration clears it.
        /// </summary>
        private ImapService m_service;
        public ImapFolder(Folder folder, ImapService service)
        {
            m_folder = folder;
            m_service = service;
            // The Id depends on the service's path delimiter, impersonated user and public folder
            // name, so the service must already carry a non-empty ImpersonatedUser or GetFolderId
            // throws.
            Id = GetFolderId(m_folder, m_service);
        }
		//---------------------------------------------------------------------
		#region ITargetFolder Members

        public string TargetPath => NormalizeTargetImapFolderPath(m_folder.Path);

        /// <summary>
        /// Takes the part of the Id before the last '/', so "u/Inbox/Sub" gives "u/Inbox"; an Id
        /// without any slash gives an empty string.
        /// </summary>
        public string ParentFolderId {
            get {
                var ndx = Id.LastIndexOf('/');
                return -1 == ndx ? string.Empty : Id.Substring(0, ndx);
            }
        }

        /// <summary>
        /// Only a folder named exactly "Resources" is reported under the configured resources name;
        /// every other folder keeps its IMAP name.
        /// </summary>
        public string DisplayName => m_folder.Name.Equals("Resources") ? m_service.FolderInfo.ResourcesFolderName : m_folder.Name;

        public ITargetFolder CreateFolder(string name)
        {
            throw new NotImplementedException();
        }

        public IService Service => m_service;

        /// <summary>
        /// Loaded lazily, and only when the server advertises ACL support; otherwise it stays null,
        /// so the capability check repeats on each access.
        /// </summary>
        public Dictionary<string, IFolderPermission> Permissions {
            get { 
                if (null == m_acl) { 
                    m_acl = m_service.ServerCapabilities.Acl 
                        ? m_service.GetAcl(m_folder.Path) : null; 
                } 
                return m_acl; 
            }
        }

        public bool Remove() { return m_folder.Remove(); }

        public MasterObjectStats MasterObjectStats { get; set; }

        public void LoadProperties() { }

        /// <summary>
        /// On a successful reconnect, the old service is disposed and the folder is looked up again
        /// by path, so m_folder belongs to the new session. On failure, the error is only logged
        /// and the old service is kept.
        /// </summary>
        public void InitMigration()
        {
            var service = m_service.Reconnect();
            if (service != null)
            {
                m_service.Dispose();
                m_service = service;
                m_folder = m_service.GetFolder(m_folder.Path).m_folder;
            }
            else
            {
                m_log.WriteLog(LogLevel.ERROR, "Attempt to reconnect to IMAP service failed.");
            }
        }

        public void FinalizeMigration()
        {
            m_service.Dispose();
            m_service = null;
        }

        /// <summary>
        /// The uid stays empty on both early exits; the folder-missing and not-selectable checks
        /// run before the request reaches ImapX.
        /// </summary>
        public bool AppendMessage(byte[] content, out string uid, out string error,
            List<string> imapFlags, DateTime fileCreated)
        {
            uid = string.Empty;
            if (null == m_folder)
            {
                error = "Target folder is not opened";
                return false;
            }

            if (!Selectable)
            {
                m_log.WriteLog(LogLevel.ERROR, $"Folder {TargetPath} is not selectable. Cannot append message");
                error = "Target folder is not selectable";
                return false;
            }

            return m_folder.AppendMessage(content, out uid, out error, imapFlags, fileCreated);
        }

        public bool CheckTargetImapService(ImapService targetImapService)
        {
            return m_service == targetImapService;
        }

        /// <summary>
        /// Any exception raised by assigning the name is logged and turned into false. On success,
        /// the Id is recomputed from the folder's current path and user, so it does not stay on the
        /// old path.
        /// </summary>
        public bool Rename(string newName)
        {
            var oldPath = m_folder.Path;
            try
            {
                m_folder.Name = newName;
                Id = GetFolderId(m_folder, m_service);

                m_log.WriteLog(LogLevel.WARNING, $"Renamed folder {oldPath} to {newName}");
                return true;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, $"Failed to rename {oldPath} to {newName}. Error: {e.Message}");
                return false;
            }
        }

        public bool Selectable => m_folder.Selectable;

        #endregion // ITargetFolder Members

        /// <summary>
        /// The message root maps to the bare user name, which is the root of every user folder Id.
        /// The public root goes through the string overload, and any other well-known name throws.
        /// </summary>
        public static string GetFolderId(WellKnownFolderName folderName, string username, IImapFolderInfo folderInfo) {
            switch (folderName) { 
                case WellKnownFolderName.MsgFolderRoot:
                    return username;

                case WellKnownFolderName.PublicFoldersRoot: 
                    return GetFolderId(folderInfo.PublicFolderName, username, folderInfo.PublicFolderName);

                default:
                    throw new NotImplementedException(string.Format("Missing mapping to IMAP folder for {0}", folderName));
            }
        }

        public static string GetFolderId(Folder folder, ImapService service) {
            // Converts the server's delimiter to '/' before building the Id, and passes a null
            // public folder name when the service has no folder info.
            return GetFolderId(folder.Path.Replace(service.ImapPathDelimiter, '/'), service.ImpersonatedUser, service.FolderInfo == null ? null : service.FolderInfo.PublicFolderName);
        }

        /// <summary>
        /// With username "u@d" and public folder name "Public", the path "Public/Team/A" becomes
        /// "d/PublicFolders/Team/A", and "Inbox/Sub" becomes "u@d/Inbox/Sub". The public branch
        /// takes the text after the first '@', so the user name must contain one.
        /// </summary>
        public static string GetFolderId(string folderPath, string username, string publicFolderName) {
            if (string.IsNullOrEmpty(username)) {
                throw new InvalidOperationException("impersonated user cannot be null");
            }

            if (string.IsNullOrEmpty(folderPath)) {
                throw new InvalidOperationException("folder path cannot be null");
            }

            if (!string.IsNullOrEmpty(publicFolderName) && folderPath.StartsWith(publicFolderName)) {
                var userParts = username.Split('@');
                var slashIndex = folderPath.IndexOf('/');
                var subPath = slashIndex < 0 ? string.Empty : folderPath.Substring(slashIndex);
                return userParts[1] + @"/PublicFolders" + subPath;
            }
            return username + @"/" + folderPath;
        }

        /// <summary>
        /// Each listed character and each invalid file-name character is replaced by 'x' plus its
        /// two-digit lowercase hex code. For example, "A/B" becomes "Ax2fB" and "a%b" becomes
        /// "ax25b". A null or empty path is returned unchanged.
        /// </summary>
        public static string NormalizeTargetImapFolderPath(string imapPath)
        {
            if (string.IsNullOrEmpty(imapPath))
            {
                return imapPath;
            }

            var invalidChars = new List<string> { "/", "\\", "%", "{", "}" };
            foreach (var invalidChar in System.IO.Path.GetInvalidFileNameChars())
            {
                invalidChars.Add($"{invalidChar}");
            }

            foreach (var invalidChar in invalidChars)
            {
                imapPath = imapPath.Replace(invalidChar, "x" + Convert.ToByte(invalidChar[0]).ToString("x2"));
            }

            return imapPath;
        }

        private Dictionary<string, IFolderPermission> m_acl;
        /// <summary>
        /// Holds the UID the next round resumes from, as settled by SetUidNext;
        /// RemoveFailedItemsUpToUidNext keeps only failed items at or above it.
        /// </summary>
        private long m_newUidNext;

        protected override void DownloadMessagesInfo(bool firstRoundSync, Dictionary<string, string> failedItemList, Dictionary<string, string> previousSyncState,
            ItemChangeCollectionBase<IItem> itemChangeCollection,
            ref Dictionary<string, Message> serverState, out HashSet<long> downloadedList, out Dictionary<string, string> newSyncState)
        {
            // On a first round, groupware folders and date-filtered runs rescan from UID 1 instead
            // of resuming from the stored position.
            var oldUidNext = firstRoundSync
                                 && (IsGroupwareFolder() 
                                  || MigratorSettings.Instance.UseDateFrom 
                                  || MigratorSettings.Instance.UseDateTo) ? 1 : GetUidNext(failedItemList, previousSyncState);
            var limit = MigratorSettings.Instance.ItemQueueLength;
            downloadedList = DownloadMessagesWithoutBody(ref serverState, oldUidNext, limit);
            newSyncState = new Dictionary<string, string>(previousSyncState);
            // This is the requested end of the window; SetUidNext corrects it to the actual resume
            // point and writes that value back.
            m_newUidNext = oldUidNext + limit;
            SetUidNext(newSyncState, oldUidNext, ref m_newUidNext, downloadedList);
            // Reads the value SetUidNext just stored; while it is below the server's UIDNEXT in a
            // non-empty folder, the caller is told to come back for the next window.
            if (GetItemCount(m_folder) > 0 && Convert.ToInt64(newSyncState[uidnext]) < m_folder.UidNext)
            {
                itemChangeCollection.SetMoreAvailable();
            }
        }

        protected override bool IsItemId(string str)
        {
            return !str.Equals(uidnext);
        }

        protected override long GetItemId(Message item)
        {
            return item.UId;
        }

        protected override string DetectFolderClass()
        {
            string possibleFolderClass = null;
            // The first flag that the folder info recognises decides the class; if none is
            // recognised, the folder is treated as a mail folder.
            foreach (string flag in m_folder.Flags)
            {
                if (m_service.FolderInfo.DetectFolderClass(flag, ref possibleFolderClass))
                {
                    m_log.WriteLog(LogLevel.INFORMATION,
                        m_folder.Name + ": Recognized folder class " + possibleFolderClass);
                    return possibleFolderClass;
                }
            }

            possibleFolderClass = "IPF.Note";
            m_log.WriteLog(LogLevel.WARNING,
                "Folder class not recognized from flags " + string.Join(", ", m_folder.Flags) + ". Defaulting to " +
                possibleFolderClass);
            return possibleFolderClass;
        }

        /// <summary>
        /// Because itemHash is set in the finally block, it is always assigned: it is null when the
        /// wrapper constructor throws, and the exception still propagates.
        /// </summary>
        protected override IItem CreateItemWrapper(Message rawItem, out string itemHash)
        {
            ImapItem wrapper = null;
            try {
                if (IsGroupwareFolder()) {
                    var itemClass = ItemClassFromFolderClass();
                    if (itemClass.Equals("IPM.Document")) {
                        wrapper = new ImapDocument(rawItem, m_service);
                    } else {
                        wrapper = new ImapGroupwareItem(rawItem, m_service, itemClass);
                    }
                } else { 
                    wrapper = new ImapEmailMessage(rawItem, m_service);
                }
            } finally {
                itemHash = (null == wrapper) ? null : wrapper.GetHash();
            }
            return wrapper;
        }

        /// <summary>
        /// The date filter is checked before the size limit. Both record the message in the
        /// statistics with a successful status, and they differ only in the status call and its
        /// text.
        /// </summary>
        protected override bool SkipMessage(ChangeType change, Message message)
        {
            if (MigratorSettings.Instance.SkipByDate(message.InternalDate))
            {
                MasterObjectStats.AddItem(Id, $"{message.UId}", change, message.Subject, "Message");
                MasterObjectStats.SetSkippedItemStatus(Id, $"{message.UId}", StatusType.Successful, "Item skipped by date");
                return true;
            }

            if (!CheckSizeLimit(message.Size))
            {
                MasterObjectStats.AddItem(Id, $"{message.UId}", change, message.Subject, "Message");
                MasterObjectStats.SetItemStatus(Id, $"{message.UId}", StatusType.Successful, "Item skipped. Size limit was exceeded");
                return true;
            }

            return false;
        }

        protected override bool CheckSizeLimit(Message message)
        {
            return CheckSizeLimit(message.Size);
        }

        protected override string GetName(Folder folder)
        {
            return folder.Name;
        }

        protected override long GetItemCount(Folder folder)
        {
            return folder.Exists;
        }

        protected override void UpdateFailedItemList(ref Dictionary<string, string> failedItemList)
        {
            RemoveFailedItemsUpToUidNext(ref failedItemList);
        }

        /// <summary>
        /// Keys must parse as integers, or Convert.ToInt32 throws. For example, with m_newUidNext
        /// 150, failed {"120","160"} shrinks to {"160"}. An empty result is stored as null rather
        /// than as an empty dictionary.
        /// </summary>
        private void RemoveFailedItemsUpToUidNext(ref Dictionary<string, string> failedItemList)
        {
            if (failedItemList == null)
            {
                return;
            }

            var newFailedItemList = new Dictionary<string, string>();
            foreach (var keyValuePair in failedItemList)
            {
                if (Convert.ToInt32(keyValuePair.Key) >= m_newUidNext)
                {
                    newFailedItemList.Add(keyValuePair.Key, keyValuePair.Value);
                }
            }

            failedItemList = newFailedItemList.Count == 0 ? null : newFailedItemList;
        }

        /// <summary>
        /// Shortcut folders hold documents; any other class swaps "IPF" for "IPM", so
        /// "IPF.Appointment" gives "IPM.Appointment".
        /// </summary>
        private string ItemClassFromFolderClass()
        {
            string folderClass = FolderClass;
            if (folderClass == "IPF.ShortcutFolder")
            {
                return "IPM.Document";
            }
            return FolderClass.Replace("IPF", "IPM");
        }

        /// <summary>
        /// The stored uidnext wins if it parses. Otherwise the result is the highest numeric item
        /// key plus one, and it never drops below the starting 1 when the key is absent. When the
        /// key is present but unparsable, TryParse has already reset uidNext to 0.
        /// </summary>
        private int GetUidNext(Dictionary<string, string> failedItemList,
            Dictionary<string, string> previousSyncState)
        {
            int uidNext = 1;

            if (null == previousSyncState || !previousSyncState.ContainsKey(uidnext) || !int.TryParse(previousSyncState[uidnext], out uidNext))
            {
                // UIDNext is not in sync state, try computing as highest UID+1 from the sync state

                // calculate next UID from item UIDs in sync state
                foreach (var itemEntry in previousSyncState)
                {
                    if (int.TryParse(itemEntry.Key, out int itemId))
                    {
                        uidNext = Math.Max(uidNext, itemId + 1);
                    }
                }

                m_log.WriteLog(LogLevel.INFORMATION,
                    $"Previous sync state doesn't contain uidnext, or its value is invalid. Computed UID next from syncState={uidNext}");
            }

            // Any failed item pulls the start back to its UID so it is fetched again. For example,
            // stored 150 with failed {"120"} gives 120.
            if (null == failedItemList || 0 == failedItemList.Count)
            {
                m_log.WriteLog(LogLevel.INFORMATION, $"Have UID next {uidNext}");
                return uidNext;
            }

            // if there are failed items take the lowest UID among them
            foreach (var failedItemEntry in failedItemList)
            {
                if (int.TryParse(failedItemEntry.Key, out int itemId))
                {
                    if (uidNext > itemId)
                    {
                        uidNext = itemId;
                    }
                }
            }

            m_log.WriteLog(LogLevel.INFORMATION, $"Provided UID next {uidNext} based on failed item list");
            return uidNext;
        }

        /// <summary>
        /// Starts from the highest downloaded UID plus one, and extends to the requested end,
        /// capped at the server's UIDNEXT, so UID gaps do not stall progress. With old 100,
        /// requested 150, highest downloaded 120 and server UIDNEXT 200, the result is 150. The
        /// value is stored only when it does not move backwards, but it is always written back to
        /// requestedUidNext.
        /// </summary>
        private void SetUidNext(Dictionary<string, string> newSyncState,
            long oldUidNext, ref long requestedUidNext, HashSet<long> downloaded)
        {
            long newUidNext = 1;
            foreach (var item in downloaded)
            {
                newUidNext = Math.Max(newUidNext, item + 1);
            }

            if (requestedUidNext > newUidNext)
            {
                newUidNext = Math.Min(requestedUidNext, m_folder.UidNext);
            }

            if (newUidNext >= oldUidNext)
            {
                if (newSyncState.ContainsKey(uidnext))
                {
                    newSyncState[uidnext] = Convert.ToString(newUidNext);
                }
                else
                {
                    newSyncState.Add(uidnext, Convert.ToString(newUidNext));
                }
            }

            requestedUidNext = newUidNext;
        }

        /// <summary>
        /// Returns an empty set without touching serverState when the folder is empty or the start
        /// is already at the server's UIDNEXT.
        /// </summary>
        private HashSet<long> DownloadMessagesWithoutBody(ref Dictionary<string, Message> serverState,
            int oldUidNext, long limit)
        {
            if (m_folder.Exists <= 0 || oldUidNext >= m_folder.UidNext)
            {
                return new HashSet<long>();
            }

            serverState.Clear();
            // Clips the window to the UIDs that can exist; with start 100, limit 50 and server
            // UIDNEXT 120, the request is "UID 100:119".
            limit = Math.Min(limit, m_folder.UidNext - oldUidNext);
            // The ImapX message collection keeps messages from earlier downloads, so the count
            // before this fetch separates newly fetched entries from older ones.
            var countBefore = m_folder.Messages.Count();

            m_log.WriteLog(LogLevel.DEBUG,
                $"Downloading messages without body for UID {oldUidNext}:{oldUidNext + limit - 1}. There are {m_folder.Exists} messages in folder and {countBefore} was already downloaded ...");
            // Fetches flags, internal date, size and headers only; bodies are not downloaded at
            // this stage.
            m_folder.Messages.Download($"UID {oldUidNext}:{oldUidNext + limit - 1}",
                MessageFetchMode.None | MessageFetchMode.Flags | MessageFetchMode.InternalDate | MessageFetchMode.Size | MessageFetchMode.Headers,
                -1);

            var downloadedList = new HashSet<long>();
            for (var i = 0; i < m_folder.Messages.Count(); i++)
            {
                var uniqueId = Convert.ToString(m_folder.Messages[i].UId);
                if (serverState.ContainsKey(uniqueId))
                {
                    m_log.WriteLog(LogLevel.ERROR,
                        $"Cannot add item ID={uniqueId}, size={m_folder.Messages[i].Size}. Item was already added to server state");
                    continue;
                }

                // serverState is rebuilt from every cached message, old and new, while
                // downloadedList receives only those at or past countBefore.
                serverState.Add(uniqueId, m_folder.Messages[i]);
                if (i < countBefore)
                {
                    continue;
                }

                downloadedList.Add(m_folder.Messages[i].UId);
                m_log.WriteLog(LogLevel.INFORMATION,
                    $"Fetched headers of item ID={uniqueId}, size={m_folder.Messages[i].Size}");
            }

            return downloadedList;
        }
	}
}
