/*
 * Pulls item changes for one folder out of Exchange in sync batches, creates the folder path and
 * its permissions on the target through an IMAP service, and records sync states, folders,
 * permissions and per-item results in the journal. FetchItems sorts one batch into new, modified
 * and deleted lists, and Migrate then turns those lists into target items. Saving happens on the
 * calling thread, while flushing and journaling happen on a separate flusher thread. The two
 * threads meet at a bounded queue and two AutoResetEvents. InitFolderMigration must start that
 * thread before Migrate runs, and FinalizeFolderMigration drains and joins it. Exchange permission
 * names are mapped to target user names before a derived class applies them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorJournal.Enums;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using Zaltavex.ZaltavexUtils.Log;
using ImapX.Enums;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Base
{
    public abstract class IpfStoreableFolderBase : IpfFolderBase
    {
        /// <summary>
        /// Items from Create changes in the current batch. Migrate moves them out and clears the
        /// list, and Abort marks whatever is still in it.
        /// </summary>
        private List<IItem> m_newItemsList = new List<IItem>();
        /// <summary>
        /// Holds ids rather than items, because a Delete change is recorded by its id alone.
        /// </summary>
        private List<string> m_deletedItemsList = new List<string>();
        private List<IItem> m_modifiedItemsList = new List<IItem>();
        /// <summary>
        /// Hand-over point between MigrateItems, the producer, and the Flush thread, the consumer.
        /// Each entry pairs a saved item with the result of its SaveItem call. The queue object is
        /// also the lock that guards itself and m_stopFlusher.
        /// </summary>
        private Queue<KeyValuePair<IpmItemBase, bool>> m_flushQueue = new Queue<KeyValuePair<IpmItemBase, bool>>();
        /// <summary>
        /// Set by MigrateItems after each enqueue and by FinalizeFolderMigration when stopping. It
        /// wakes a Flush thread that found the queue empty.
        /// </summary>
        private AutoResetEvent m_itemAdded = new AutoResetEvent(false);
        /// <summary>
        /// Set by Flush each time it takes the shared queue. This releases a MigrateItems call that
        /// is blocked because the queue reached ItemQueueLength.
        /// </summary>
        private AutoResetEvent m_queueEmpty = new AutoResetEvent(false);

        /// <summary>
        /// Set only by a sync batch that reports no more changes. Once it is non-null, FetchItems
        /// returns false at once, and the public UpdateSyncState writes it to the journal.
        /// </summary>
        string m_newSyncState;
        /// <summary>
        /// The state the next sync continues from. It is loaded from the journal on the first
        /// FetchItems and replaced by each batch's returned state.
        /// </summary>
        string m_dbSyncState;
        /// <summary>
        /// Written by Migrate and read by the Flush thread for every journal write it makes.
        /// </summary>
        string m_migratedObjectAddress;

        /// <summary>
        /// Null whenever no flusher is running. FinalizeFolderMigration joins the thread and clears
        /// this field.
        /// </summary>
        Thread m_flusherThread = null;
        /// <summary>
        /// Read and written only under lock(m_flushQueue).
        /// </summary>
        bool m_stopFlusher = false;


        /// <summary>
        /// Is the bucket of deleted items?
        /// </summary>
        public bool IsDeletedItems { get; protected set; }
        /// <summary>
        /// The Flush thread latches this when a flush fails with a socket error and the target IMAP
        /// service cannot be reinitialised. Nothing in this class sets it back to false, so every
        /// later item is journaled FAILED without a flush attempt.
        /// </summary>
        public bool SocketError { get; private set; }
        /// <summary>
        /// Folder has IPF.Note.OutlookHomepage class and therefore contains RSS items
        /// </summary>
        public bool IsRssFolder
        {
            get
            {
                return m_rawFolder != null &&
                       m_rawFolder.FolderClass != null &&
                       m_rawFolder.FolderClass.Equals("IPF.Note.OutlookHomepage");
            }
        }

        /// <summary>
        /// Get folder class
        /// </summary>
        public string FolderClass
        {
            // An empty string comes back only when there is no raw folder. Otherwise the raw
            // folder's value is returned as is, which may be null.
            get
            {
                if (m_rawFolder != null)
                {
                    return m_rawFolder.FolderClass;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Get raw folder class. Note that the raw folder class is later bended, 
        /// leaving origninal class only in "RawFolderClass" member. "FolderClass member 
        /// is the one understood by the ZaltaVex and is not suitable if you want to know
        /// the source or target IPF type of folder.
        /// </summary>
        public string RawFolderClass
        {
            // Same fallback as FolderClass: an empty string only when there is no raw folder.
            get
            {
                if (m_rawFolder != null)
                {
                    return m_rawFolder.RawFolderClass;
                }
                return string.Empty;
            }
        }

        /// <summary>
        ///  Folder specific abstract methods
        /// </summary>
        /// <param name="credentials">Zaltavex Loginc credentials</param>
        /// <returns>True on success</returns>
        protected abstract bool ConnectToZaltavex(LoginCredentials credentials);
        /// <summary>
        /// CreatePermissions calls this once per mapped user, between ConnectToZaltavex and
        /// DisconnectFromZaltavex. A false result marks the whole ACL update as failed.
        /// </summary>
        protected abstract bool AddFolderRights(IFolderPermission permission, string userName);
        /// <summary>
        /// Called from a finally block after the permission loop, so it runs even when
        /// AddFolderRights throws. It is only reached after a successful connect.
        /// </summary>
        protected abstract void DisconnectFromZaltavex();

        #region Constructors

        public IpfStoreableFolderBase(MasterObjectBase masterObject, IFolder rawFolderData, IMigrator parent)
            : base(masterObject, rawFolderData, parent)
        {
        }

        /// <summary>
        /// The base copy constructor carries the folder data across. The lists, queue, events and
        /// sync states of this class start empty or null for the new instance.
        /// </summary>
        public IpfStoreableFolderBase(IpfFolderBase folder)
            : base(folder)
        {
        }

        #endregion

        #region Public member functions

        /// <summary>
        /// Must run before Migrate. MigrateItems only enqueues, and the thread started here is what
        /// flushes items, journals them and releases a producer blocked on a full queue.
        /// </summary>
        public void InitFolderMigration()
        {
            m_rawFolder.InitMigration();

            // For example, a calling thread named Worker1 and a folder named Inbox give
            // Worker1-InboxFlusher.
            string flusherName = string.Format("{0}-{1}Flusher", System.Threading.Thread.CurrentThread.Name, this.Name);

            // Clearing the flag lets the same folder object start a new flusher after an earlier
            // FinalizeFolderMigration has set it.
            lock (m_flushQueue)
            {
                m_stopFlusher = false;
            }

            m_log.WriteLog(LogLevel.DEBUG, $"Starting {flusherName} thread");
            // IsBackground is false, so the process cannot end while the flusher runs;
            // FinalizeFolderMigration is what stops it.
            m_flusherThread = new Thread(Flush)
            {
                Name = flusherName,
                IsBackground = false
            };
            m_flusherThread.Start();
        }

        /// <summary>
        /// Finalize migration
        /// </summary>
        public void FinalizeFolderMigration()
        {
            //stop flusher
            if (m_flusherThread != null)
            {
                // The flag is set under the same lock Flush reads it with, and m_itemAdded then
                // wakes a flusher idling on an empty queue. Flush finishes everything still queued
                // before it exits, so Join returns only after all enqueued items have been flushed
                // and journaled.
                lock (m_flushQueue)
                {
                    m_stopFlusher = true;
                }
                m_log.WriteLog(LogLevel.DEBUG, "Finalizing folder migration...");
                m_itemAdded.Set();
                m_flusherThread.Join();
                m_flusherThread = null;
            }

            m_log.WriteLog(LogLevel.FULL_DEBUG, "Folder " + Name + " of user " + this.MasterObject.SourceAddress + " migrated, newSyncState=" + m_newSyncState);

            // Runs after the flusher thread, if there was one, has ended.
            m_rawFolder.FinalizeMigration();
        }

        /// <summary>
        /// Retrieves all new items from source folder.
        /// </summary>
        /// <returns>True, if the the process is ok. Otherwise false.</returns>
        public bool FetchItems()
        {
            // One call handles one sync batch. It returns true when the batch had changes or the
            // server reports more, and false once the folder is exhausted or on any error. For
            // example, a batch of zero changes with MoreChangesAvailable set still returns true. A
            // non-null m_newSyncState means the final batch was already seen, so no server call is
            // made.
            if (m_newSyncState != null)
            {
                m_log.WriteLog(LogLevel.FULL_DEBUG, "Already fetched all items. Done");
                return false;
            }

            // Error paths leave a message in the folder statistics for reporting.
            if (m_sourceService == null)
            {
                m_log.WriteLog(LogLevel.ERROR, "No Exchange connection. Cannot fetch items");
                MasterObjectStatistics.FolderStats[Fid].StatusMsg =
                        "Cannot fetch items. Exchange connection not established";
                return false;
            }

            // get db sync state
            if (m_dbSyncState == null)
            {
                // First call: continue from the state the journal saved for this folder.
                m_dbSyncState = JournalOperator.Instance.GetFolderSyncState(MasterObject.SourceAddress, this.Fid);
            }
            else
            {
                // Every later call first saves the state reached by the previous batch. The
                // journal therefore trails the server by one batch: a batch's state is stored only
                // when the next batch is requested.
                UpdateSyncState(m_dbSyncState);
            }

            if (m_rawFolder == null)
            {
                m_log.WriteLog(LogLevel.ERROR, "Cannot fetch items for null source folder");
                return false;
            }

            IChangeCollection<IItemChange> itemChangeCollection;

            try
            {
                m_log.WriteLog(LogLevel.DEBUG, "Syncing folder " + this.MasterObject.SourceAddress + "/" + this.Name + ", have sync state = " + m_dbSyncState);
                // A failed or null sync leaves m_dbSyncState unchanged, so a later call retries
                // from the same point.
                itemChangeCollection = m_sourceService.SyncFolderItems(m_rawFolder, m_dbSyncState);

                if (itemChangeCollection == null)
                {
                    MasterObjectStatistics.FolderStats[Fid].StatusMsg =
                            "null item collection returned";
                    return false;
                }
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, "Failed to sync " + this.Name + " items for user " +
                       this.MasterObject.SourceAddress + ". Error: " + LogUtils.DumpException(e));
                MasterObjectStatistics.FolderStats[Fid].StatusMsg = e.Message;
                return false;
            }

            m_dbSyncState = itemChangeCollection.SyncState;

            // An empty final batch fixes the final state and returns without logging the list
            // counts.
            if (!itemChangeCollection.MoreChangesAvailable && itemChangeCollection.Count == 0)
            {
                m_newSyncState = itemChangeCollection.SyncState;
                m_log.WriteLog(LogLevel.FULL_DEBUG, "Fetched zero items and no more changes are available");
                return false;
            }

            // Each change gets a statistics entry before it is sorted. An exception on one change
            // is marked FAILED and the loop goes on.
            foreach (IItemChange change in itemChangeCollection)
            {
                try
                {
                    IItem item              = change.Item;
                    // Delete changes carry no item, so the change id is used as the item info.
                    string itemInfo         = item == null ? change.Id : item.Subject;
                    string itemClass        = string.Empty;

                    if (item != null)
                    {
                        itemClass = item.ItemClass;
                    }
                    else if (change.ChangeType == ChangeType.Delete)
                    {
                        itemClass = "Unknown(Deleted)";
                    }

                    Statistics.AddItem
                    (
                        MasterObjectStatistics,
                        Fid,
                        change.Id,
                        change.ChangeType,
                        itemInfo,
                        itemClass
                    );

                    // A missing item is an error only for Create and Update; Delete and
                    // ReadFlagChange need only the id.
                    if (item == null)
                    {
                        if (change.ChangeType == ChangeType.Create ||
                            change.ChangeType == ChangeType.Update)
                        {
                            m_log.WriteLog(LogLevel.ERROR, "Item not provided for Create/Update change");
                            Statistics.SetItemStatus(MasterObjectStatistics, Fid, change.Id, ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.FAILED, "Item not provided for Create/Update change");
                            continue;
                        }
                    }

                    switch (change.ChangeType)
                    {
                        case ChangeType.Create:
                            // The size check is strict and measured in megabytes. With
                            // MessageSizeLimit 25 the bound is 25 * 1024 * 1024 = 26214400 bytes,
                            // so an item of exactly 26214400 bytes is not migrated. An oversized
                            // item is marked PROCESSED, but unloaded properties mark it FAILED.
                            if (itemChangeCollection.PropertiesLoaded && item.TotalSize < MigratorSettings.Instance.MessageSizeLimit * 1024 * 1024)
                            {
                                AddItemToList(m_newItemsList, change, () => item);
                            }
                            else
                            {
                                string status = itemChangeCollection.PropertiesLoaded ? "Size limit exceeded" : "Properties were not loaded";
                                ExchangeMigratorDefs.Items.Stats.Statistics.StatusType statusType =
                                    itemChangeCollection.PropertiesLoaded ? ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.PROCESSED : ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.FAILED;

                                m_log.WriteLog(statusType == ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.PROCESSED ? LogLevel.FULL_DEBUG : LogLevel.ERROR,
                                    "Cannot add item ID=" + change.Id + " to new items list. " + status);

                                Statistics.SetItemStatus(MasterObjectStatistics, this.Fid, change.Id, statusType, status);
                            }
                            break;
                        case ChangeType.Update:
                            // Same rules as Create, except that accepted items go to
                            // m_modifiedItemsList.
                            if (itemChangeCollection.PropertiesLoaded && item.TotalSize < MigratorSettings.Instance.MessageSizeLimit * 1024 * 1024)
                            {
                                AddItemToList(m_modifiedItemsList, change, () => item);
                            }
                            else
                            {
                                string status = itemChangeCollection.PropertiesLoaded ? "Size limit exceeded" : "Properties were not loaded";

                                ExchangeMigratorDefs.Items.Stats.Statistics.StatusType statusType =
                                    itemChangeCollection.PropertiesLoaded ? ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.PROCESSED : ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.FAILED;

                                m_log.WriteLog(statusType == ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.PROCESSED ? LogLevel.FULL_DEBUG : LogLevel.ERROR,
                                    "Cannot add item ID=" + change.Id + " to modified items list. " + status);
                                
                                Statistics.SetItemStatus(MasterObjectStatistics, this.Fid, change.Id, statusType, status);
                            }
                            break;
                        case ChangeType.Delete:
                            // Only the id is kept for deletes. The lambda is evaluated after
                            // AddItemToList has checked that the id is non-empty.
                            AddItemToList(m_deletedItemsList, change, () => change.Id);
                            break;
                        case ChangeType.ReadFlagChange:
                            m_log.WriteLog(LogLevel.FULL_DEBUG, "ReadFlagChange migration not supported by migrator. Skipping item change for item with ID=" + change.Id);
                            Statistics.SetItemStatus(
                                MasterObjectStatistics, 
                                Fid, 
                                change.Id, 
                                ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.PROCESSED, 
                                "ReadFlagChange migration not supported by migrator");
                            break;
                    }
                }
                catch (Exception e)
                {
                    m_log.WriteLog(LogLevel.ERROR, "Failed to add item ID=" + change.Id + " to list. Error: " + LogUtils.DumpException(e));
                    Statistics.SetItemStatus(MasterObjectStatistics, this.Fid, change.Id, ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.FAILED, e.Message);
                }
            }

            // While more changes remain, m_newSyncState stays null, so the next call syncs again
            // from m_dbSyncState.
            if (!itemChangeCollection.MoreChangesAvailable)
            {
                m_newSyncState = itemChangeCollection.SyncState;
            }

            m_log.WriteLog(LogLevel.FULL_DEBUG, String.Format("Folder {0}: {1} new items, {2} modified items and {3} deleted items will be migrated",
                                                                this.Name,
                                                                m_newItemsList.Count,
                                                                m_modifiedItemsList.Count,
                                                                m_deletedItemsList.Count));

            return itemChangeCollection.MoreChangesAvailable ? true : (itemChangeCollection.Count > 0);
        }

        /// <summary>
        /// Should be folder, missing on the migration target, recreated in ZaltaVex, under the same name?
        /// </summary>
        /// <returns></returns>
        private bool IsRecreateFolder()
        {
            // Only reads the RecreateMissingFolders setting. The log text assumes the caller has
            // already found the folder missing on the target even though the journal knows it.
            if (MigratorSettings.Instance.RecreateMissingFolders)
            {
                m_log.WriteLog(LogLevel.FULL_DEBUG, 
                               "Folder " + this.FullPath + 
                               " was created in previous migration, but now is missing. Migrator will attempt to create it once again");
                return true;
            }
            else
            {
                m_log.WriteLog(LogLevel.FULL_DEBUG, "Cannot synchronize " + this.FullPath + " folder. It was created on target, but now is missing");
            }
            return false;
        }

        /// <summary>
        /// Updates the journal db with new folder data (sync state, acls, display name etc.)
        /// </summary>
        /// <param name="user">User name (email address)</param>
        public bool Update(string user, MigrationContext ctx)
        {
            // Without a target folder, the journal's sync state decides what happens. No state
            // means the folder was never synced, and it is simply created. A stored state means a
            // delta run, where the folder is recreated only if settings allow, after its journal
            // state is reset to null. An existing folder only gets a permission pass. In this
            // class TargetFolderExists is always true, so only an override reaches the creation
            // branch.
            if (!TargetFolderExists())
            {
                if (JournalOperator.Instance.GetFolderSyncState(MasterObject.SourceAddress, Fid) == null)
                {
                    // it's first time sync
                    return SaveItem(ctx);
                }
                else
                {
                    if (IsRecreateFolder())
                    {
                        JournalOperator.Instance.UpdateFolderSyncState(user, Fid, null);
                        return SaveItem(ctx);
                    }
                    return false;
                }
            }

            // If folder exists, do permissions updates.
            return UpdatePermissions(ctx.Credentials);
        }

        private void UpdateSyncState(string newSyncState)
        {
            // A null or empty state is never written, so the journal keeps its previous value.
            if (!string.IsNullOrEmpty(newSyncState))
            {
                JournalOperator.Instance.UpdateFolderSyncState(MasterObject.SourceAddress, Fid, newSyncState);
            }
        }

        public void UpdateSyncState()
        {
            // m_newSyncState is null until FetchItems has seen the last batch, so calling this
            // earlier writes nothing.
            UpdateSyncState(m_newSyncState);
        }

        /// <summary>
        /// Runs three steps in a fixed order: new items, modified items, then deletes. Each step
        /// works on a snapshot of its list, and the list is cleared first, leaving it empty for the
        /// next FetchItems batch. A fresh MigrationContext is built from settings on every call.
        /// </summary>
        public void Migrate(string migratedObjectAddress)
        {
            m_migratedObjectAddress = migratedObjectAddress;

            MigrationContext ctx = new MigrationContext(MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials(),
                                         MigratorSettings.Instance.GetGroupwareContext());
            
            PerformMigrationStep(m_newItemsList, (Queue<IItem> items) => MigrateItems(migratedObjectAddress, items, ctx));
            PerformMigrationStep(m_modifiedItemsList, (Queue<IItem> items) => MigrateItems(migratedObjectAddress, items, ctx));
            PerformMigrationStep(m_deletedItemsList, (Queue<string> items) => DeleteItems(migratedObjectAddress, items, ctx));
        }

        /// <summary>
        /// Creates a folder.
        /// </summary>
        /// <param name="user">The name of the user, whose items were fetched by the Exchange provider service.</param>
        /// <returns>True, if the the process is ok. Otherwise false.</returns>
        public bool Create(string user, MigrationContext ctx)
        {
            // Returns true when the folder ends up present on the target. A folder known to the
            // journal and present on the target only gets permissions. One known to the journal
            // but missing on the target has three outcomes: it is recreated after a sync state
            // reset when settings allow, refused when a sync state exists, or created again when
            // no sync state exists yet.
            m_log.WriteLog(LogLevel.DEBUG, "Creating folder " + FullPath);

            bool folderExist = JournalOperator.Instance.FolderExists(user, this.Fid);

            if (folderExist)
            {
                if (TargetFolderExists())
                {
                    // skip creation, folder already exists = update existing
                    this.m_log.WriteLog(LogLevel.DEBUG, "Folder " + FullPath + " exists on target.");
                    this.UpdatePermissions(ctx.Credentials);
                    return true;
                }
                else
                {
                    // folder exists in journal but there is no folder on target
                    if (IsRecreateFolder())
                    {
                        JournalOperator.Instance.UpdateFolderSyncState(user, Fid, null);
                    }
                    else if (JournalOperator.Instance.GetFolderSyncState(user, Fid) != null)
                    {
                        return false; // we are in delta migration, we do not recreate folders
                    }
                }
            }

            if (!SaveItem(ctx))
            {
                m_log.WriteLog(LogLevel.ERROR, "Unable to save folder " + this.FullPath);
                return false;
            }

            // A journal entry is added only for a folder the journal did not know, so recreating a
            // folder does not duplicate its entry.
            if (!folderExist)
                JournalOperator.Instance.AddFolder(user, this.Fid, this.FullPath);

            m_log.WriteLog(LogLevel.DETAIL, "Folder " + FullPath + " created in Zaltavex, reported to journal");
            return true;
        }

        /// <summary>
        /// Saves a folder to the destination.
        /// </summary>
        /// <returns>True, if the the process is ok. Otherwise false.</returns>
        public bool SaveItem(MigrationContext context)
        {
            // The root folder counts as saved without any target call, as CreateFolderTree shows.
            return CreateFolderTree(context);
        }

        public bool UpdatePermissions(LoginCredentials credentials)
        {
            // Folder ACLs are added at once when creating folder, it is useless to process ACLs for
            // each item in the folder = ACLs set on parents are replicated to child nodes
            // Process ACLs on parent folders! BUG #63

            IpfStoreableFolderBase parent = ParentFolder;
            // The recursion climbs to the topmost ancestor, the one whose ParentFolder is null,
            // and calls CreatePermissions only there. So for any folder with a parent, its own
            // ACLs are not processed by this method. CreateFolderTree applies a folder's own ACLs
            // when it creates the folder.
            if (parent != null)
            {
                // Process parent
                return parent.UpdatePermissions(credentials);
            }

            m_log.WriteLog(LogLevel.DEBUG, "Updating permissions in " + FullPath);

            return CreatePermissions(credentials);
        }



        #endregion

        public override void Abort()
        {
            // The default abort marks leftover items PROCESSED rather than FAILED.
            Abort(ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.PROCESSED, "Migration aborted");
        }

        public void Abort(Statistics.StatusType status, string abortReasonMsg)
        {
            // Only items still in the three lists are marked. Items that PerformMigrationStep
            // already moved into a step's queue are no longer in them.
            base.Abort();

            // Fail all synced items which were not processed

            AbortItems(m_newItemsList, (IItem item) => item.Id, status, abortReasonMsg);
            AbortItems(m_modifiedItemsList, (IItem item) => item.Id, status, abortReasonMsg);
            AbortItems(m_deletedItemsList, (string item) => item, status, abortReasonMsg);
        }

        

        /// <summary>
        /// getItemId turns an element into its statistics id: Id for items, and the element itself
        /// for the list of deleted ids.
        /// </summary>
        private void AbortItems<ItemType>(List<ItemType> itemList, Func<ItemType, string> getItemId, Statistics.StatusType status, string abortReasonMsg)
        {
            foreach (ItemType item in itemList)
            {
                Statistics.SetItemStatus(MasterObjectStatistics, this.Fid, getItemId(item), status, abortReasonMsg);
            }
        }


        /// <summary>
        /// Does the target folder exist
        /// </summary>
        /// <returns></returns>
        public virtual bool TargetFolderExists()
        {
            // The base answer is always true, which makes Update and Create treat the folder as
            // present. An override can check the target instead.
            return true;
        }

        /// <summary>
        /// This method should be run in separate thread
        /// </summary>
        private void Flush()
        {
            // Consumer loop. It flushes the batch taken in the last round, waits unless items are
            // queued or a stop was seen, then takes the whole shared queue in one swap. The loop
            // ends only when a stop was seen and the batch just taken is empty. For example, a
            // stop requested while idle wakes the thread with its local stop still false. It takes
            // an empty batch and loops, then reads stop as true, skips the wait, takes another
            // empty batch and exits.
            try
            {
                bool stop = false;
                // Starts empty, so the first round goes straight to checking for work.
                Queue<KeyValuePair<IpmItemBase, bool>> myQueue = new Queue<KeyValuePair<IpmItemBase, bool>>();
                m_log.WriteLog(LogLevel.DEBUG, "Flusher started");
                do
                {
                    m_log.WriteLog(LogLevel.DEBUG, $"Going to flush {myQueue.Count} items");
                    while (myQueue.Count > 0)
                    {
                        KeyValuePair<IpmItemBase, bool> item = myQueue.Dequeue();
                        try
                        {
                            // A false value means SaveItem already failed, so the item is
                            // journaled FAILED without a flush.
                            if (!item.Value)
                            {
                                m_log.WriteLog(LogLevel.ERROR, "Item ID=" + item.Key.UniqueId + " of " + m_migratedObjectAddress + " migration failed.");
                                JournalOperator.Instance.SetItem(m_migratedObjectAddress, Fid, item.Key.UniqueId, item.Key.Oid, ItemState.FAILED);
                            }
                            else
                            {
                                bool ok;
                                bool socketError;
                                // SocketError is shared with the rest of the object, which is why
                                // each read and write happens under lock(this).
                                lock (this)
                                {
                                    socketError = SocketError;
                                }
                                if (socketError)
                                {
                                    ok = false;
                                    m_log.WriteLog(LogLevel.ERROR, "Item ID=" + item.Key.UniqueId + " of " + m_migratedObjectAddress + " migration skipped due to socket error.");
                                }
                                else
                                {
                                    // When a flush fails with a socket error, the target IMAP
                                    // service is reinitialised. Only if that also fails is
                                    // SocketError latched, and every later item then skips
                                    // flushing. The item that failed stays FAILED either way.
                                    ok = item.Key.FlushItem();
                                    // Retry of flushing after "delta IMAP service reconnect"
                                    if (!ok && item.Key.SocketError && !MasterObject.InitTargetImapService())
                                    {
                                        lock (this)
                                        {
                                            SocketError = item.Key.SocketError;
                                        }
                                    }
                                
                                    m_log.WriteLog(ok ? LogLevel.DETAIL : LogLevel.ERROR, "Item ID=" + item.Key.UniqueId + " of " + m_migratedObjectAddress + " migration " + (ok ? "succeeded" : "failed") + ".");
                                }
                                // Every item reaching this line gets a journal entry. An exception
                                // earlier in the block skips the journal write for that item.
                                JournalOperator.Instance.SetItem(m_migratedObjectAddress, Fid, item.Key.UniqueId, item.Key.Oid, ok ? ItemState.SUCCEED : ItemState.FAILED);
                            }
                        }
                        catch (Exception e)
                        {
                            m_log.WriteLog(LogLevel.ERROR, "Flush of item ID=" + item.Key.UniqueId + " of " + m_migratedObjectAddress + " failed. Error: " + e.Message);
                        }
                    }

                    int queuedCount = 0;
                    lock (m_flushQueue)
                    {
                        queuedCount = m_flushQueue.Count;
                        stop = m_stopFlusher;
                    }
                    // Waits only when nothing is queued and no stop was seen. The stop value read
                    // here also drives the loop condition, so a stop set during the wait is acted
                    // on one round later.
                    if (queuedCount == 0 && !stop)
                    {
                        m_log.WriteLog(LogLevel.DEBUG, "Waiting for items ...");
                        m_itemAdded.WaitOne();
                    }

                    lock (m_flushQueue)
                    {
                        // Copying and clearing under the lock takes everything queued in one step,
                        // so MigrateItems can keep enqueuing while this batch is flushed.
                        myQueue = new Queue<KeyValuePair<IpmItemBase, bool>>(m_flushQueue);
                        m_flushQueue.Clear();
                    }
                    m_log.WriteLog(LogLevel.DEBUG, "Flusher's queue is empty ...");
                    // Set on every swap, even an empty one, which releases a producer blocked on a
                    // full queue in MigrateItems.
                    m_queueEmpty.Set();
                } while (!stop || myQueue.Count > 0);
            }
            catch (Exception e)
            {
                // An exception outside the per-item handler ends the flusher loop.
                m_log.WriteLog(LogLevel.ERROR, "Flush failed. Error: " + e.Message);
            }

            m_log.WriteLog(LogLevel.DEBUG, "Flusher stopped");
        }

        /// <summary>
        /// Creates folder tree hierarchy.
        /// </summary>
        /// <returns>True, if the the process is ok. Otherwise false.</returns>
        private bool CreateFolderTree(MigrationContext context)
        {
            // The root folder is never created. For any other folder, the folder is created and
            // its own ACLs are then applied directly with CreatePermissions, unlike
            // UpdatePermissions, which defers to the topmost ancestor.
            if (IsRootFolder)
            {
                return true;
            }

            m_log.WriteLog(LogLevel.DETAIL, "Creating folder tree " + FullPath + " in " + MasterObject.TargetAddress + ".");

            // Create folder itself
            if (CreateFolder(context.Credentials))
            {
                // Issue ACL update API call 
                return CreatePermissions(context.Credentials);
            }
            return false;
        }
        
        private void AddItemToList<Type>(List<Type> itemList, IItemChange itemChange, Func<Type> accessor)
        {
            // A change with a null or empty id is dropped without any statistics status. The
            // accessor is evaluated only after this check.
            if (itemChange.Id != null && !string.IsNullOrEmpty(itemChange.Id))
            {
                itemList.Add(accessor());
            }
        }

        /// <summary>
        /// The list is copied into a queue and cleared before the step runs. Items the step leaves
        /// unprocessed, for example after an abort, are therefore no longer in the lists Abort
        /// walks.
        /// </summary>
        private void PerformMigrationStep<Type>(List<Type> itemList, Action<Queue<Type>> performMigration)
        {
            if (itemList == null || itemList.Count == 0)
            {
                m_log.WriteLog(LogLevel.DEBUG, "Skipping migration. Item list is empty");
                return;
            }

            Queue<Type> items = new Queue<Type>(itemList);
            itemList.Clear();
            performMigration(items);
        }

        /// <summary>
        /// Creates permissions.
        /// </summary>
        /// <returns>True, if the the process is ok. Otherwise false.</returns>
        private bool CreatePermissions(LoginCredentials credentials)
        {
            // Returns true without changes in four cases: permissions are disabled in settings,
            // the journal says this raw folder's ACLs were already applied, the folder has no
            // permissions, or they match the parent's. Otherwise it connects, applies each mapped
            // entry through AddFolderRights and disconnects. The journal is marked only if every
            // entry succeeded, so a partial failure is tried again on a later call.
            try
            {
                if (MigratorSettings.Instance.SkipFolderPermissions)
                {
                    m_log.WriteLog(LogLevel.DEBUG, "Permissions skipped for " + Name);
                    return true;
                }

                // Do not update ACL more than once, see BUG #45
                if (JournalOperator.Instance.WereFolderPermissionsUpdated(m_rawFolder.Id))
                {
                    m_log.WriteLog(LogLevel.DEBUG, "Permissions already updated, skipping");
                    return true;
                }

                // Ensure that folder properties were loaded
                m_rawFolder.LoadProperties();

                // Don't bother if there are no permissions set

                if (m_rawFolder.Permissions == null)
                {
                    m_log.WriteLog(LogLevel.DETAIL, "Folder " + Name + " has no permissions set");
                    return true;
                }

                if (IsIdenticalWithParent())
                {
                    m_log.WriteLog(LogLevel.DETAIL, "Folder has ACLs identical with parent");
                    return true;
                }

                if (!ConnectToZaltavex(credentials))
                {
                    m_log.WriteLog(LogLevel.ERROR, "Unable to connect to ZaltaVex Server. Cannot update permissions");
                    return false;
                }

                m_log.WriteLog(LogLevel.DEBUG, "Updating folder " + Name + " permission");

                // Folder has permissions, set them explicitly to newly created folder
                bool ok = true;

                // A failed entry does not stop the loop; ok only records that at least one entry
                // failed.
                try
                {
                    foreach (KeyValuePair<string, IFolderPermission> kv in m_rawFolder.Permissions)
                    {
                        FlushPermissionsToLogs(kv.Value);

                        string user = string.Empty;
                        // EWS U: receiver names like "Default@user@domain"
                        bool skipPermission = false;

                        // Mapping examples: Anonymous becomes anyone. Default becomes [D] when the
                        // master object's domain is D, and stays empty when there is no domain,
                        // which counts as a failure below. Default@user@domain splits on @ into
                        // three parts, and its second part gives [user]. Any other key is used as
                        // is, but it is skipped when the journal does not know the user and the
                        // key is not the source mailbox address, compared case-insensitively.
                        switch (kv.Key)
                        {
                            case "Anonymous":
                                user = "anyone";
                                break;
                            case "Default":
                                if (this.MasterObject != null && !string.IsNullOrEmpty(this.MasterObject.Domain))
                                {
                                    user = '[' + this.MasterObject.Domain + ']';
                                }
                                break;
                            default:
                                {
                                    user = kv.Key;
                                    if (user.StartsWith("Default@"))
                                    {
                                        string[] parts = user.Split('@');
                                        user = '[' + parts[1] + ']';
                                        break;
                                    }

                                    if (!JournalOperator.Instance.UserExists(user) && !this.MasterObject.SourceAddress.Equals(user, StringComparison.OrdinalIgnoreCase))
                                    {
                                        skipPermission = true;
                                    }
                                }
                                break;
                        }

                        // A skipped entry is only logged and leaves ok unchanged.
                        if (skipPermission)
                        {
                            m_log.WriteLog(LogLevel.FULL_DEBUG, "Permission on folder " + this.MasterObject?.TargetAddress + " " + FullPath + " for " + user + " skipped");
                        }
                        else
                        {
                            // An empty user name counts as a failed entry without any call to
                            // AddFolderRights.
                            if (string.IsNullOrEmpty(user) || !AddFolderRights(kv.Value, user))
                            {
                                ok = false;
                                m_log.WriteLog(LogLevel.ERROR, "Saving ACL for " + user + " failed");
                            }
                        }
                    }
                }
                finally
                {
                    // Runs whether the loop finished or threw, after a connect that succeeded.
                    DisconnectFromZaltavex();
                }
                if (!ok)
                {
                    MasterObjectStatistics.FolderStats[Fid].StatusMsg =
                            "AddFolderRights() API call failed";
                }
                else
                {
                    JournalOperator.Instance.FolderPermissionsUpdated(m_rawFolder.Id);
                }

                return ok;
            }
            catch (Exception e)
            {
                // Any exception ends up here, including one from AddFolderRights that propagates
                // after the disconnect, and its message goes to the folder statistics.
                MasterObjectStatistics.FolderStats[Fid].StatusMsg = e.Message;
                m_log.WriteLog(LogLevel.ERROR, "Saving folder failed: " + e.ToString());
                return false;
            }

        }

        /// <summary>
        /// Matches the exact class string only. Anything else maps to MAIL, including a null class
        /// and classes such as IPF.Note or subclasses of the listed ones.
        /// </summary>
        private ZaltaVexFolderType ConvertFolderType(string folderClass)
        {
            switch (folderClass)
            {
                case "IPF.Appointment":
                    return ZaltaVexFolderType.APPOINTMENT;
                case "IPF.Contact":
                    return ZaltaVexFolderType.CONTACT;
                case "IPF.Task":
                    return ZaltaVexFolderType.TASK;
                case "IPF.StickyNote":
                    return ZaltaVexFolderType.STICKY_NOTE;
                case "IPF.ShortcutFolder":
                    // Hmm, we need some DB access to FolderClass property on root folder for Outlook 2010 and on
                    // search folder for Exch 2013
                    return ZaltaVexFolderType.CUSTOM; // or mail? should be fine as custom
                case "IPF.Note.OutlookHomepage":
                    return ZaltaVexFolderType.MAIL_RSS;
                default:
                    return ZaltaVexFolderType.MAIL;
            }
        }

        /// <summary>
        /// Callback for CreateFolderTree. Given the index of the first path element missing on the
        /// target, it returns a (name, flags) pair for that element and each later one. Each
        /// element is paired with a folder object by walking up ParentFolder, which works because
        /// GetPathElements builds the path from the same chain. For example, path [Inbox, News,
        /// Feeds] with index 1 needs two folders, Feeds and its parent News, and yields (News,
        /// flags) and (Feeds, flags).
        /// </summary>
        private List<Tuple<string, List<string>>> GetFolderFlagsList(List<string> pathElements, int indexOfNotFound)
        {
            List<Tuple<string, List<string>>> folderCrInfo = new List<Tuple<string, List<string>>>
            {
                Capacity = pathElements.Count - indexOfNotFound
            };

            List<IpfStoreableFolderBase> folderList = new List<IpfStoreableFolderBase>
            {
                Capacity = pathElements.Count() - indexOfNotFound
            };

            // Fill parenthood folder list
            IpfStoreableFolderBase currentFolder = this;
            while (currentFolder != null && folderList.Count < pathElements.Count() - indexOfNotFound)
            {
                // Inserting at the front keeps the list in path order, topmost first, matching
                // pathElements from indexOfNotFound on.
                folderList.Insert(0, currentFolder);
                currentFolder = currentFolder.ParentFolder;
            }

            // An ancestor chain that is too short yields an empty list rather than a partial one.
            if (folderList.Count < pathElements.Count() - indexOfNotFound)
            {
                m_log.WriteLog(LogLevel.ERROR, "Unable to create folder flags list");
                return folderCrInfo;
            }

            // Create name-flags tuple list
            for (int c = 0; c < folderList.Count(); c++)
            {
                folderCrInfo.Add(new Tuple<string, List<string>>(pathElements[indexOfNotFound + c], new List<string>()));

                if (folderList[c].IsRssFolder)
                {
                    // Only an RSS folder, with class IPF.Note.OutlookHomepage, gets a flag. Every
                    // other folder gets an empty flag list.
                    folderCrInfo[c].Item2.Add("\\RSS");
                }
            }

            return folderCrInfo;
        }

        /// <summary>
        /// Producer side of the flush pipeline, run on the calling thread. Each item is looked up
        /// in the journal for its oid, wrapped by IpmItemBase.Create, loaded and saved. It is then
        /// queued with its save result for the Flush thread, which writes the journal entry.
        /// Unsupported item classes are marked PROCESSED and never queued. An exception for one
        /// item is logged, and the loop moves on to the next item.
        /// </summary>
        protected virtual void MigrateItems(string migratedObjectAddress, Queue<IItem> itemQueue, MigrationContext ctx)
        {
            if (itemQueue == null || itemQueue.Count == 0)
            {
                m_log.WriteLog(LogLevel.DEBUG, "Skipping this migration step. Item list is empty in MigrateItems()");
                return;
            }

            m_log.WriteLog(LogLevel.DEBUG, $"Folder {FullPath} has {itemQueue.Count} items ready for migration");

            while (itemQueue.Count > 0)
            {
                string itemClass = "unknown";
                string itemId = "unknown";
                try
                {
                    IItem item = itemQueue.Dequeue();
                    itemClass = item.ItemClass;
                    itemId = item.Id;
                    string itemOid = JournalOperator.Instance.GetItemOid(migratedObjectAddress, this.Fid, item.Id);
                    IpmItemBase ipmItem = IpmItemBase.Create(item, MasterObjectStatistics, this, itemOid);

                    if (ipmItem == null)
                    {
                        m_log.WriteLog(LogLevel.FULL_DEBUG, itemClass + " is not supported by this migrator. Cannot migrate item with ID=" + itemId);
                        MasterObjectStatistics.SetItemStatus(this.Fid, itemId, ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.PROCESSED, "Migration of " + itemClass + " is not implemented");
                        continue;
                    }

                    ipmItem.Load(true);

                    // A failed save is still queued, so that the Flush thread journals it as
                    // FAILED.
                    bool ok = ipmItem.SaveItem(ctx);
                    bool enqueueResult = false;
                    lock (m_flushQueue)
                    {
                        // The queue is bounded by ItemQueueLength. For example, with a limit of
                        // 100 and 100 entries waiting, this item is not added here and the thread
                        // waits below.
                        if (m_flushQueue.Count < MigratorSettings.Instance.ItemQueueLength)
                        {
                            enqueueResult = true;
                            m_flushQueue.Enqueue(new KeyValuePair<IpmItemBase, bool>(ipmItem, ok));
                        }
                    }

                    if (!enqueueResult)
                    {
                        m_log.WriteLog(LogLevel.DEBUG, $"Flusher thread item queue is too long ({m_flushQueue.Count}). Waiting till empty ...");
                        // Blocks until Flush next swaps the queue out, which needs the flusher
                        // started by InitFolderMigration.
                        m_queueEmpty.WaitOne();
                        lock (m_flushQueue)
                        {
                            m_flushQueue.Enqueue(new KeyValuePair<IpmItemBase, bool>(ipmItem, ok));
                        }
                    }

                    m_log.WriteLog(LogLevel.DEBUG, "Item added to flusher's queue ID=" + itemId);
                    // Several Sets before a wait count as one, which is enough because Flush takes
                    // the whole queue each time it wakes.
                    m_itemAdded.Set();

                    // CompareExchange with equal values only reads m_abort atomically. A positive
                    // value stops the loop after the current item is queued, and the items left in
                    // itemQueue are not processed.
                    if (Interlocked.CompareExchange(ref m_abort, 0, 0) > 0)
                    {
                        break;
                    }
                    
                }
                catch (Exception e)
                {
                    m_log.WriteLog(LogLevel.ERROR, "Failed to migrate " + itemClass + " with ID=" + itemId + ". Error: " + e.ToString());
                }
            }
        }


        /// <summary>
        /// The base version only logs an error when there are deletes; an override can carry them
        /// out.
        /// </summary>
        protected virtual void DeleteItems(string migratedObjectAddress, Queue<string> itemList, MigrationContext ctx)
        {
            if (itemList != null && itemList.Count > 0)
            {
                m_log.WriteLog(LogLevel.ERROR, "Only groupware folders support items delete. Cannot delete items from " + FullPath + " folder of user " + migratedObjectAddress);
            }
        }

        /// <summary>
        /// The recursion reaches the topmost ancestor first, so names are appended top-down. For
        /// example, Inbox &gt; Projects &gt; Reports, called on Reports with its parent, gives
        /// [Inbox, Projects, Reports]. Callers pass this folder's ParentFolder as the first
        /// argument, as CreateFolder does.
        /// </summary>
        protected void GetPathElements(IpfStoreableFolderBase parentMailFolder, ref List<String> result)
        {
            if (parentMailFolder != null)
                parentMailFolder.GetPathElements(parentMailFolder.ParentFolder, ref result);

            result.Add(Name);
        }

        /// <summary>
        /// Returns false when the master object has no target IMAP service, when the tree cannot be
        /// created, or when a required RecreateFolder fails. An exception also returns false, with
        /// its message put in the folder statistics.
        /// </summary>
        protected bool CreateFolder(LoginCredentials credentials)
        {
            if (MasterObject.TargetImapService == null)
            {
                m_log.WriteLog(LogLevel.ERROR, "Cannot migrate folder " + FullPath + ". ImapClient is not initialized for " + MasterObject.TargetAddress);
                return false;
            }

            try
            {
                m_log.WriteLog(LogLevel.DEBUG, "Saving " + m_rawFolder.FolderClass + " folder " + FullPath);
                List<String> pathElements = new List<String>();
                ZaltaVexFolderType folderType = ConvertFolderType(m_rawFolder.FolderClass);

                // Hack
                bool recreateFolder = false;
                // CUSTOM and MAIL_RSS folders are created as MAIL first and must then pass
                // RecreateFolder. Because the base RecreateFolder returns false, such folders
                // report failure unless a derived class overrides it.
                if (folderType == ZaltaVexFolderType.CUSTOM || folderType == ZaltaVexFolderType.MAIL_RSS)
                {
                    // Custom and RSS folders are created as mail folders
                    // and recreated afterwards
                    folderType = ZaltaVexFolderType.MAIL;
                    recreateFolder = true;
                }
                GetPathElements(ParentFolder, ref pathElements);
                // The && below short-circuits, so RecreateFolder runs only after the tree was
                // created, and only for the converted types.
                bool folderCreated = MasterObject.TargetImapService.CreateFolderTree
                (
                    pathElements,
                    (int indexOfNotFound, List<string> pathElems) => GetFolderFlagsList(pathElems, indexOfNotFound),
                    folderType
                );

                // Bug #66: do not call full recreation if saving has failed, it just repeats
                // the same mistake twice
                return folderCreated && (!recreateFolder || RecreateFolder());
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, "Saving folder " + FullPath + " failed: " + e.Message);
                MasterObjectStatistics.FolderStats[Fid].StatusMsg = e.Message;
            }

            return false;
        }

        protected virtual bool RecreateFolder()
        {
            // The base version always fails, so CreateFolder returns false for a CUSTOM or RSS
            // folder even after creating it as mail.
            return false;
        }

    }
}
