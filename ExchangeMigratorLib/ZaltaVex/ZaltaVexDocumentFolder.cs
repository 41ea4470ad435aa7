/*
 * Migrates the documents of one source folder by wrapping an ImapFolder and supplying
 * ZaltaVexDocument items to the folder base class. InitMigration must run first to open the
 * groupware session, the group and folder handles, and the RCP client, and FinalizeMigration
 * releases them. The item list is fetched from the groupware, keyed by EVN_ID, and turned into
 * documents whose info is downloaded in batches. Keys downloaded in this session let failed
 * entries be dropped.
 */
using System;
using ImapX.EncodingHelpers;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Folders;
using Zaltavex.ExchangeMigratorLib.Com;
using System.Collections.Generic;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ZaltavexUtils.Log;
using RcpClientWrapperImport;
using System.Linq;
using Zaltavex.ExchangeMigratorLib.IMAP;
using Zaltavex.ExchangeMigratorLib.Items;
using LogLevel = Zaltavex.ZaltavexUtils.Log.LogLevel;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex {
    public class ZaltaVexDocumentFolder : FolderBase<ImapFolder, ZaltaVexDocument>, IFolder {
        private ZaltaVexGroupware m_gw;
        /// <summary>
        /// Group and folder handles opened by InitMigration; the item list load and the info
        /// download both need them set.
        /// </summary>
        private string m_gid;
        private string m_fid;
        private IRcpClientWrapper8 m_rcpClient;
        /// <summary>
        /// Raw item properties keyed by EVN_ID. It stays null until GetItemCount first loads it,
        /// and it stays null if that load fails.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_itemList;
        /// <summary>
        /// String keys of items whose info was downloaded since the server state was last rebuilt;
        /// UpdateFailedItemList removes failed entries found here.
        /// </summary>
        private HashSet<string> m_downloadedList = new HashSet<string>();
        private Helper m_log = new Helper("ZaltaVexDocumentFolder");

        public ZaltaVexDocumentFolder(ImapFolder folder) {
            m_folder = folder;
            MasterObjectName = m_folder.MasterObjectName;
            Id = m_folder.Id;
        }

        #region Properties
        public string ParentFolderId {
            get {
                return m_folder.ParentFolderId;
            }
        }

        public string DisplayName {
            get {
                return m_folder.DisplayName;
            }
        }

        public IService Service {
            get {
                return m_folder.Service;
            }
        }

        public Dictionary<string, IFolderPermission> Permissions {
            get {
                return m_folder.Permissions;
            }
        }

        public Statistics.MasterObjectStats MasterObjectStats {
            get {
                return m_folder.MasterObjectStats;
            }
            set {
                m_folder.MasterObjectStats = value;
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Wrapup all migration related work for this folder
        /// </summary>
        public void FinalizeMigration() {
            // Handles are cleared and connections closed only when present, so a repeated call
            // does nothing more; InitMigration must run again before the folder is reused.
            m_gid = null;
            m_fid = null;
            if (m_gw != null) {
                m_gw.Dispose();
                m_gw = null;
            }
            if (m_rcpClient != null) {
                m_rcpClient.Disconnect();
                m_rcpClient = null;
            }
        }

        /// <summary>
        /// Prepare resources for document folder migration
        /// </summary>
        public void InitMigration() {
            ImapService service = m_folder.Service as ImapService;
            if (service == null) {
                throw new InvalidOperationException("Cannot init folder migration. ImapService is expected");
            }
            
            var credentials = MigratorSettings.Instance.GetZaltaVexSourceLoginCredentials();
            m_gw = new ZaltaVexGroupware(credentials);
            if (m_gw == null || !m_gw.IsConnected || !m_gw.LoginAsSuperuser(service.ImpersonatedUser)) {
                throw new Exception("Unable to connect or login to source ZaltaVex Server groupware");
            }
            // An empty group name is passed, and an empty handle in return counts as failure.
            m_gid = m_gw.OpenGroup("");
            if (string.IsNullOrEmpty(m_gid)) {
                throw new Exception("Failed to open user's group");
            }

            // Slashes are turned into backslashes before IMAP modified UTF-7 decoding; for example
            // Docs/Reports becomes Docs\Reports before it is decoded.
            var decodedFolderPath = ImapUTF7.Decode(m_folder.TargetPath.Replace('/', '\\'));
            m_fid = m_gw.OpenFolder(m_gid, decodedFolderPath);
            if (string.IsNullOrEmpty(m_fid)) {
                throw new Exception($"Failed to open source folder {decodedFolderPath}");
            }

            // The RCP client uses the same source credentials and the configured source server
            // version.
            m_rcpClient = RcpUtils.InitRcpClient(credentials, MigratorSettings.Instance.ZaltavexSourceVersion);
            if (m_rcpClient == null) {
                throw new Exception("Failed to init RCP connection");
            }

            m_log.WriteLog(LogLevel.Debug, "Successfuly initialized document folder " + m_folder.TargetPath + " migration");
        }

        public void LoadProperties() {
        }
        #endregion Methods

        #region Error handling
        protected override bool CheckSizeLimit(ZaltaVexDocument rawItem) {
            // The limit is scaled by 1024 * 1024, so a limit of 25 allows up to 26,214,400 bytes,
            // and a document of exactly that size passes.
            return rawItem.TotalSize <= MigratorSettings.Instance.MessageSizeLimit * 1024 * 1024;
        }
        #endregion Error handling

        #region FolderBase implementation
        protected override IItem CreateItemWrapper(ZaltaVexDocument document, out string itemHash) {
            // The sync state is read first and becomes the item hash; the contents are then
            // downloaded, and the document itself is returned as the item.
            itemHash = document.GetSyncState();
            document.DownloadContents();
            return document;
        }

        protected override string DetectFolderClass() {
            return "IPF.ShortcutFolder";
        }

        protected override void DownloadMessagesInfo(bool firstRoundSync, Dictionary<string, string> failedItemList, Dictionary<string, string> previousSyncState, ItemChangeCollectionBase<IItem> itemChangeCollection, ref Dictionary<string, ZaltaVexDocument> serverState, out HashSet<long> downloadedList, out Dictionary<string, string> newSyncState) {
            if (m_gw == null || !m_gw.IsConnected || string.IsNullOrEmpty(m_fid)) {
                throw new Exception("Cannot download messages info. GroupWare connection is not established or folder is not opened");
            }
            // Server state is rebuilt only when its count differs from m_itemList, as on a first
            // call with an empty state, and a rebuild also clears the record of downloaded keys.
            // m_itemList must already be loaded by GetItemCount, or this line throws.
            if (serverState.Count != m_itemList.Count) {
                serverState.Clear();
                m_downloadedList.Clear();
                foreach (var item in m_itemList) {
                    serverState.Add(item.Key, new ZaltaVexDocument(m_folder.Service, m_rcpClient, m_gw, m_gid, m_fid, item.Value));
                }
                m_log.WriteLog(LogLevel.Debug, $"Server state initialized with {serverState.Count} items");
            }
            downloadedList = new HashSet<long>();
            newSyncState = new Dictionary<string, string>(previousSyncState);
            // With a queue length of 100 and 250 items lacking info, three calls download 100, 100
            // and 50 items. Only the first two calls mark more items as available.
            var itemQueueLength = MigratorSettings.Instance.ItemQueueLength;
            foreach (var item in serverState) {
                // only download info for items we haven't downloaded yet
                if (item.Value.InfoDownloaded) {
                    continue;
                }
                // More is flagged only when a pending item is met beyond the cap, so a batch that
                // ends exactly at the cap with nothing left does not flag it.
                if (downloadedList.Count < itemQueueLength) {
                    item.Value.DownloadInfo();
                    downloadedList.Add(GetItemId(item.Value));
                    m_downloadedList.Add(item.Key);
                } else {
                    itemChangeCollection.SetMoreAvailable();
                    break;
                }
            }
        }

        /// <summary>
        /// The list loads lazily. A failed load leaves it null, which counts as zero, and the next
        /// call tries the load again.
        /// </summary>
        protected override long GetItemCount(ImapFolder rawFolder) {
            if (m_itemList == null) {
                GetItemList();
            }
            return m_itemList == null ? 0 : m_itemList.Count;
        }

        protected override string GetName(ImapFolder rawFolder) {
            return rawFolder.DisplayName;
        }

        protected override bool IsItemId(string str) {
            // A string counts as an item id only if it is an EVN_ID key of the loaded list, so the
            // list must be loaded first.
            return m_itemList.ContainsKey(str);
        }

        protected override long GetItemId(ZaltaVexDocument item) {
            // The id is parsed as hexadecimal, so 1A gives 26; a non-hex id throws
            // FormatException.
            return Convert.ToInt64(item.Id, 16);
        }

        protected override void UpdateFailedItemList(ref Dictionary<string, string> failedItemList) {
            // Only failed entries not downloaded in this session are kept; for example, failed
            // keys A and B with A downloaded leave just B. The caller's reference is replaced
            // rather than edited.
            if (failedItemList == null) {
                return;
            }
            var remainingFailedItems = new Dictionary<string, string>();
            foreach (var item in failedItemList) {
                if (!m_downloadedList.Contains(item.Key)) {
                    remainingFailedItems.Add(item.Key, item.Value);
                }
            }
            failedItemList = remainingFailedItems;
        }

        protected override bool IsFolderSupported() {
            string folderClass = FolderClass;
            if (folderClass == "IPF.ShortcutFolder") {
                return true;
            }
            m_log.WriteLog(LogLevel.Normal, "Migration of items in " + RawFolderClass + " folder not implemented");
            return false;
        }

        protected override bool SkipMessage(ChangeType change, ZaltaVexDocument rawItem) {
            // Skipped items are still added to the stats with a success status. The date check
            // runs before the size check. Date skips are marked through SetSkippedItemStatus, and
            // size skips through SetItemStatus.
            if (MigratorSettings.Instance.SkipByDate(rawItem.DateTimeCreated)) {
                MasterObjectStats.AddItem(Id, rawItem.Id, change, rawItem.FileName, "ZaltaVexDocument");
                MasterObjectStats.SetSkippedItemStatus(Id, rawItem.Id, Statistics.StatusType.Success, "Item skipped by date");
                return true;
            }
            if (!CheckSizeLimit(rawItem.TotalSize)) {
                MasterObjectStats.AddItem(Id, rawItem.Id, change, rawItem.FileName, "ZaltaVexDocument");
                MasterObjectStats.SetItemStatus(Id, rawItem.Id, Statistics.StatusType.Success, "Item skipped, size limit exceeded");
                return true;
            }
            return false;
        }
        #endregion FolderBase implementation

        #region Private methods
        private void GetItemList() {
            if (m_gw == null || !m_gw.IsConnected || string.IsNullOrEmpty(m_fid)) {
                m_log.WriteLog(LogLevel.Error, "Cannot read item info list. GroupWare connection not established or folder is not opened");
                return;
            }
            m_log.WriteLog(LogLevel.Debug, "Downloading item list from GroupWare server for folder " + m_folder.DisplayName + "...");
            var itemList = m_gw.GetItemList(m_fid);
            ProcessItemList(itemList, ref m_itemList, "EVN_ID");
            m_log.WriteLog(LogLevel.Debug, $"Downloaded item info list. Folder {m_folder.DisplayName} contains {m_itemList?.Count ?? 0} items");
        }

        private void ProcessItemList(List<Dictionary<string, string>> inputList, ref Dictionary<string, Dictionary<string, string>> resultList, string idProperty) {
            // A null list from the groupware sets the result to null rather than empty;
            // GetItemCount reports that as zero and retries later.
            if (inputList == null) {
                resultList = null;
                return;
            }
            resultList = new Dictionary<string, Dictionary<string, string>>();
            foreach (var item in inputList) {
                if (!item.ContainsKey(idProperty)) {
                    m_log.WriteLog(LogLevel.Error, $"Skipped invalid item: {ZaltaVexDocument.DictionaryToString(item)}. Missing {idProperty} property");
                    continue;
                }
                // The first item with a given id wins, and later duplicates are logged and
                // skipped; for example ids 5, 5, 7 give two entries.
                if (resultList.ContainsKey(item[idProperty])) {
                    m_log.WriteLog(LogLevel.Error, $"Skipped duplicit item with ID={item[idProperty]}");
                    continue;
                }
                resultList.Add(item[idProperty], item);
            }
        }
        #endregion Private methods
    }
}
