/*
 * Wraps one Exchange Web Services folder behind IFolder so the migrator can read its permissions
 * and page through its item changes. SyncItems first streams changes from the caller's sync state.
 * Each page is filtered for ids already returned in this run, read-flag changes and the date
 * window. Full properties are then loaded per item class, first in one batch call, then item by
 * item, then property by property, and unrecoverable items are recorded in the statistics as
 * skipped. When the normal stream ends and MigrateFailedItemsOnceAgain is set, later calls switch
 * to a second pass. That pass rescans the folder from scratch and returns items the journal marks
 * as failed or does not know, plus deletes for failed items gone from the source.
 */
namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    #region References
    using Microsoft.Exchange.WebServices.Data;
    using ExchangeMigratorDefs.Interfaces;
    using System;
    using System.Collections.Generic;
    using ExchangeMigratorDefs.Utils;
    using Items.Objects.Base;
    using System.Linq;
    using Services;
    using ExchangeMigratorJournal.Settings;
    using System.Threading;
    using ExchangeMigratorJournal.Core;
    using static ZaltavexUtils.Log.Logger;
    using ZaltavexUtils.Log;
    using ExchangeMigratorDefs.Items.Stats;


    #endregion
    
    #region Class_ExFolder

    class ExFolder : IFolder
    {
        #region Fields


        /// <summary>
        /// Wrapped EWS folder; every property and server call of this class goes through it and its
        /// Service.
        /// </summary>
        private Folder m_folder;

        private Helper m_log = new Helper("ExFolder");

        /// <summary>
        /// Queue of changes still to hand out in the failed-items pass; filled by
        /// InitFailedItemList, drained SyncItemCount at a time by SyncFailedItems, and set back to
        /// null once empty.
        /// </summary>
        private List<ItemChange> m_failedItemList;
        /// <summary>
        /// Unique ids already returned during the current run; SkipMessageBeforeLoadingProperties
        /// relies on it being non-null, which SyncItems ensures, and SyncItems clears it once a
        /// call reports no more changes.
        /// </summary>
        private List<String> m_alreadyMigratedIdList;
        /// <summary>
        /// Becomes true once the normal sync stream is exhausted with re-migration of failed items
        /// enabled; from then on SyncItems serves the failed-items pass.
        /// </summary>
        private bool m_syncFailedItems;
        /// <summary>
        /// Deletes for failed items missing from the source, attached only to the first
        /// failed-items batch and then dropped.
        /// </summary>
        private List<ExItemChange> m_toDelete;
        /// <summary>
        /// Ids of failed items the journal marks as Update; each failed-items batch turns the
        /// matching changes into modifications.
        /// </summary>
        private List<String> m_toModify;

        #endregion

        #region Constructors

        public ExFolder(Folder folder)
        {
            m_folder = folder;
            // Runs immediately, so permissions reflect whatever the passed folder already had
            // loaded; LoadProperties repeats the copy after an explicit load.
            CopyPermissions();
        }

        /// <summary>
        /// Copies the folder's permissions; EWS fills them only once a load asks for them (see LoadProperties)
        /// </summary>
        private void CopyPermissions()
        {
            // Clearing first lets the copy be repeated after LoadProperties; the dictionary is
            // already built because property initializers run before the constructor body.
            Permissions.Clear();
            foreach (FolderPermission permission in m_folder.Permissions)
            {
                // Entries are keyed by primary SMTP address; a second entry with the same key
                // would make Dictionary.Add throw.
                if (!string.IsNullOrEmpty(permission.UserId.PrimarySmtpAddress))
                {
                    m_log.WriteLog(LogLevel.DETAIL, $"Adding permission {permission.UserId.PrimarySmtpAddress}, folder {m_folder.DisplayName}");
                    Permissions.Add(permission.UserId.PrimarySmtpAddress, new ExFolderPermission(permission));
                }
                else if (permission.UserId.StandardUser != null)
                {
                    // Only the Anonymous and Default standard users are kept; any other permission
                    // with neither an address nor one of these users is dropped.
                    switch (permission.UserId.StandardUser.Value)
                    {
                        case StandardUser.Anonymous:
                            {
                                m_log.WriteLog(LogLevel.DETAIL, $"Adding permission Anonymous, folder {m_folder.DisplayName}");
                                Permissions.Add("Anonymous", new ExFolderPermission(permission));
                                break;
                            }
                        case StandardUser.Default:
                            {
                                m_log.WriteLog(LogLevel.DETAIL, $"Adding permission Default, folder {m_folder.DisplayName}");
                                Permissions.Add("Default", new ExFolderPermission(permission));
                                break;
                            }
                    }
                }
            }

        }

        #endregion

        #region Properties

        public string Id
        {
            get
            {
                return m_folder.Id.UniqueId;
            }
        }

        public string ParentFolderId
        {
            get
            {
                return m_folder.ParentFolderId.UniqueId;
            }
        }

        public string DisplayName
        {
            get
            {
                return m_folder.DisplayName;
            }
        }

        public IService Service
        {
            get
            {
                // A new ExService wrapper is created on every read of this property.
                return new ExService(m_folder.Service);
            }
        }

        /// <summary>
        /// Normalises subclasses of contact and calendar folders to their base class, so date
        /// filtering and callers treat them alike. For example, "IPF.Contact.Custom" yields
        /// "IPF.Contact". Any other class, including null, is returned unchanged.
        /// </summary>
        public string FolderClass
        {
            get
            {
                switch (m_folder.FolderClass)
                {
                    case "IPF.Appointment":
                    case "IPF.Contact":
                    case "IPF.Journal":
                    case "IPF.Task":
                    case "IPF.StickyNote":
                    case "IPF.ShortcutFolder":
                    case "IPF.Note.OutlookHomepage":
                    {
                        return m_folder.FolderClass;
                    }
                    default:
                    {
                        if (m_folder.FolderClass != null)
                        {
                            // The trailing dot means only true subclasses match here; the exact
                            // base class is handled by the cases above.
                            if (m_folder.FolderClass.StartsWith("IPF.Contact."))
                            {
                                return "IPF.Contact";
                            }

                            if (m_folder.FolderClass.StartsWith("IPF.Appointment."))
                            {
                                return "IPF.Appointment";
                            }
                        }

                        return m_folder.FolderClass;
                    }
                }
            }
        }

        public string MasterObjectName { get; set; }

        public IItem UserFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Keyed by SMTP address or by "Anonymous" / "Default"; refilled by CopyPermissions.
        /// </summary>
        public Dictionary<string, IFolderPermission> Permissions { get; } = new Dictionary<string, IFolderPermission>();

        public string RawFolderClass
        {
            get
            {
                // Unnormalised class as stored on the server, unlike FolderClass.
                return m_folder.FolderClass;
            }
        }

        /// <summary>
        /// Must be set before syncing; the skip and error paths record item outcomes in it.
        /// </summary>
        public Statistics.MasterObjectStats MasterObjectStats { get; set; }

        /// <summary>
        /// Page size for SyncFolderItems and the failed-items batches; LoadAllPropertiesAtOnce may
        /// lower it when the server reports it is busy.
        /// </summary>
        public int SyncItemCount { get; set; }

        #endregion

        #region Methods

        public void InitMigration()
        {
        }

        public void FinalizeMigration()
        {
        }

        public void LoadProperties()
        {
            // First-class properties plus permissions and display name, so that CopyPermissions
            // sees the full permission list.
            PropertySet psetToLoad = new PropertySet(BasePropertySet.FirstClassProperties)
            {
                FolderSchema.Permissions,
                FolderSchema.DisplayName
            };

            // BackoffCall wraps the load with ExchangeConnector's retry handling.
            ExchangeConnector.BackoffCall(() => m_folder.Load(psetToLoad));
            CopyPermissions();
        }

        /// <summary>
        /// Returns one page of changes per call; the caller keeps calling while
        /// MoreChangesAvailable is true and passes back the returned sync state.
        /// </summary>
        public IChangeCollection<IItemChange> SyncItems(string syncState)
        {
            if (m_alreadyMigratedIdList == null)
            {
                m_alreadyMigratedIdList = new List<string>();
            }

            // m_syncFailedItems is only set after the normal stream has ended, so every call
            // before that takes the sync-state path.
            IChangeCollection<IItemChange> res = m_syncFailedItems ? SyncFailedItems(syncState): SyncItemsBySyncState(syncState);

            // Once a call reports the end, the set of ids returned in this run is dropped; a null
            // result leaves it in place.
            if (res != null && !res.MoreChangesAvailable)
            {
                m_alreadyMigratedIdList = null;
            }

            return res;
        }

        ExChangeCollection<ExItemChange, ItemChange> SyncItemsBySyncState(string syncState)
        {
            Dictionary<ItemChange, string> toSkip;
            // Only ids, class, received time and size are fetched here; these are enough for the
            // date filter, the size limit and grouping by class before the full load.
            PropertySet itemProperties = new PropertySet(BasePropertySet.IdOnly, ItemSchema.ItemClass, ItemSchema.DateTimeReceived, ItemSchema.Size);

            TraceBatch batchTrace = ExTraceListener.Instance.StartTrace("SyncFI");
            // Fetches at most SyncItemCount normal items changed since syncState; a null syncState
            // starts from the beginning of the folder.
            ChangeCollection<ItemChange> changedmessageCollection = ExchangeConnector.BackoffCall(() => m_folder.Service.SyncFolderItems(Id, itemProperties, null, SyncItemCount, SyncFolderItemsScope.NormalItems, syncState));

            // The trace is kept only when some change lacks an item, an id or a class, so that odd
            // server responses can be inspected later.
            if (changedmessageCollection.All(i =>(i.Item != null && i.ItemId != null && i.Item.ItemClass != null)))
            {
                ExTraceListener.Instance.DiscardTrace(batchTrace);
            }
            else
            {
                ExTraceListener.Instance.SaveTrace(batchTrace);
            }


            LogFiltrationByTime();

            // Passing true logs items already returned in this run as errors, because the normal
            // stream should not repeat them.
            List<ItemChange> prefiltered = new List<ItemChange>(changedmessageCollection.Where(change => SkipMessageBeforeLoadingProperties(change, true) == false));

            // toSkip collects changes whose properties could not be loaded, each with the reason
            // to record.
            bool allMessagesPropertiesLoaded = LoadProperties(prefiltered, out toSkip);

            // SkipMessage filtering only runs when LoadProperties reports success; for an empty
            // input it reports false, and there is nothing to filter anyway.
            List<ItemChange> changedMessages = new List<ItemChange>(allMessagesPropertiesLoaded ? prefiltered.Where(change => SkipMessage(change, toSkip) == false) : prefiltered);

            m_log.WriteLog(LogLevel.DETAIL, $"{changedMessages.Count()} item changes selected from total {changedmessageCollection.Count} changes for item migration");

            // Returned ids are remembered so that later pages and the failed-items pass do not
            // hand the same item out again.
            foreach (ItemChange ch in changedMessages)
            {
                if (ch.ItemId != null)
                {
                    m_alreadyMigratedIdList.Add(ch.ItemId.UniqueId);
                }
            }

            if (!changedmessageCollection.MoreChangesAvailable && MigratorSettings.Instance.MigrateFailedItemsOnceAgain)
            {
                m_syncFailedItems = true;
            }

            // With failed-item re-migration enabled, more changes are always reported, even at the
            // end of the stream. The caller therefore makes one more call, which the flag above
            // routes into SyncFailedItems. Each returned change is keyed by its item's unique id.
            return new ExChangeCollection<ExItemChange, ItemChange>(changedmessageCollection.MoreChangesAvailable || MigratorSettings.Instance.MigrateFailedItemsOnceAgain, changedmessageCollection.SyncState, changedMessages, (iCh) => iCh.ItemId.UniqueId, allMessagesPropertiesLoaded);
        }

        IChangeCollection<IItemChange> SyncFailedItems(string syncState)
        {
            Dictionary<ItemChange, string> toSkip;
            m_log.WriteLog(LogLevel.DETAIL, $"Going to sync failed items in {DisplayName}");

            if (m_failedItemList == null)
            {
                // Built lazily on the first call of the pass; this performs a full rescan of the
                // folder.
                InitFailedItemList();
            }

            IEnumerable<ItemChange> itemChangeCollection = null;

            bool moreChangesAvailable = false;

            if (m_failedItemList != null)
            {
                // Takes the next batch from the queue. For example, with SyncItemCount 50 and 120
                // queued items, the calls return 50, 50 and then 20, and only the last reports no
                // more changes.
                int batchCount = Math.Min(SyncItemCount, m_failedItemList.Count);

                itemChangeCollection = m_failedItemList.GetRange(0, batchCount);

                m_failedItemList.RemoveRange(0, batchCount);

                moreChangesAvailable = m_failedItemList.Count > 0;

                if(m_failedItemList.Count == 0)
                {
                    // Nulling the empty queue means another call would rebuild it with a new
                    // rescan.
                    m_failedItemList = null;
                }
            }

            // Properties were only fetched in summary form during the rescan, so each batch loads
            // its full properties here.
            var allMessagesPropertiesLoaded = LoadProperties(itemChangeCollection, out toSkip);

            List<ItemChange> changedMessages = new List<ItemChange>(allMessagesPropertiesLoaded ? itemChangeCollection.Where(change => SkipMessage(change, toSkip) == false) : itemChangeCollection);

            // The incoming syncState is passed back unchanged, so the caller's state stays where
            // the normal stream ended.
            ExChangeCollection<ExItemChange, ItemChange> changeCollection = new ExChangeCollection<ExItemChange, ItemChange>(moreChangesAvailable, syncState, changedMessages, (iCh) => iCh.ItemId.UniqueId, allMessagesPropertiesLoaded);

            if (m_toDelete != null)
            {
                changeCollection.AddRangeDelete(m_toDelete);
                // Deletes are attached to one batch only; clearing them prevents repeating them in
                // later batches.
                m_toDelete = null;
            }

            if (m_toModify != null)
            {
                // m_toModify is not cleared, so the list is applied to every batch and flips
                // whichever of its ids are in that batch.
                changeCollection.ToggleChangeTypeToModify(m_toModify);
            }
            

            return changeCollection;
        }

        /// <summary>
        /// Creates dictionary with failed items to be synched
        /// </summary>
        /// <returns>
        /// Dictionary of failed items. Key is item's id on source, value is ChangeType: Create for message to be migrated, Update for message to be deleted.
        /// </returns>
        Dictionary<string, ChangeType> InitFailedIdList()
        {
            // The journal maps each failed source id to a string; an empty value means the item
            // never reached the target, so it becomes Create, and anything else becomes Update.
            Dictionary<string, string> failedIdList = JournalOperator.Instance.GetFailedItemList(MasterObjectName, Id);
            Dictionary<string, ChangeType> retVal = new Dictionary<string, ChangeType>();

            if (failedIdList != null)
            {
                foreach (KeyValuePair<string, string> kvp in failedIdList)
                {
                    // Ids already returned in this run are left out, so the pass does not resubmit
                    // them.
                    if (m_alreadyMigratedIdList == null || !m_alreadyMigratedIdList.Contains(kvp.Key))
                    {
                        retVal.Add(kvp.Key, string.IsNullOrEmpty(kvp.Value) ? ChangeType.Create : ChangeType.Update);
                    }
                }
            }

            return retVal;
        }

        void InitFailedItemList()
        {
            // Failed ids are removed from this dictionary as they are found on the source, so
            // after the scan it holds only failed ids missing from the source.
            Dictionary<string, ChangeType> failedIdList = InitFailedIdList();
            List<string> allDbItemIdList = JournalOperator.Instance.GetAllFolderItemIdList(MasterObjectName, Id);

            string failedSyncState = null;

            ChangeCollection<ItemChange> itemChangeCollection = null;
            m_toModify = new List<string>();
            m_toDelete = new List<ExItemChange>();
            m_failedItemList = new List<ItemChange>();
            LogFiltrationByTime();
            // Scans the entire folder from a null sync state, one page of SyncItemCount items at a
            // time, until the server reports no more changes.
            do
            {
                PropertySet itemProperties = new PropertySet(BasePropertySet.IdOnly, ItemSchema.ItemClass, ItemSchema.DateTimeReceived, ItemSchema.Size);
                itemChangeCollection = ExchangeConnector.BackoffCall(() => m_folder.Service.SyncFolderItems(Id, itemProperties, null, SyncItemCount, SyncFolderItemsScope.NormalItems, failedSyncState));
                if (itemChangeCollection != null)
                {
                    // Passing false drops items already returned in this run without logging them
                    // as errors.
                    List<ItemChange> prefiltered = new List<ItemChange>(itemChangeCollection.Where(change => SkipMessageBeforeLoadingProperties(change, false) == false));

                    failedSyncState = itemChangeCollection.SyncState;

                    // First pass over the page: keep changes whose id the journal lists as failed,
                    // and note the Update ones for later conversion to modifications.
                    m_failedItemList.AddRange(prefiltered.Where(ch =>
                    {
                        if (ch.ItemId != null && failedIdList.ContainsKey(ch.ItemId.UniqueId))
                        {
                            if (failedIdList[ch.ItemId.UniqueId] == ChangeType.Update)
                            {
                                m_toModify.Add(ch.ItemId.UniqueId);
                            }

                            failedIdList.Remove(ch.ItemId.UniqueId);

                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }));

                    // Second pass over the same page: keep changes whose id the journal does not
                    // know at all, so those items get migrated too.
                    m_failedItemList.AddRange(prefiltered.Where(ch =>
                    {
                        if (ch != null && ch.ItemId != null && !string.IsNullOrEmpty(ch.ItemId.UniqueId))
                        {
                            bool existsInDb = allDbItemIdList.Contains(ch.ItemId.UniqueId);
                            if (!existsInDb)
                            {
                                m_log.WriteLog(LogLevel.DETAIL, $"Item with ID={ch.ItemId.UniqueId} exists on source, but is unknown to migrator. Marked as failed => will be migrated");
                                return true;
                            }
                        }

                        return false;
                    }));
                }
            }
            while (itemChangeCollection != null && itemChangeCollection.MoreChangesAvailable);

            // Nothing left means every failed id was found on the source, so no cleanup is needed.
            if (failedIdList.Count == 0)
            {
                return;
            }

            string removedFromDbMessage = $"Removed following failed items from DB, because source folder {DisplayName} doesn't contain them: ";
            string scheduledForRemovalMessage = $"Following failed items scheduled for removal from target folder {DisplayName}. They were removed from source: ";

            foreach (KeyValuePair<string, ChangeType> kvp in failedIdList)
            {
                if (!string.IsNullOrEmpty(kvp.Key))
                {
                    // Update means the item already exists on the target, so its copy there is
                    // scheduled for deletion; for Create there is nothing on the target, so only
                    // the journal entry is deleted.
                    if (kvp.Value == ChangeType.Update)
                    {
                        ExItemChange exItemChange = new ExItemChange();
                        exItemChange.InitDelete(kvp.Key);
                        m_toDelete.Add(exItemChange);
                        scheduledForRemovalMessage += $"{kvp.Key} ";
                    }
                    else
                    {
                        removedFromDbMessage += $"{kvp.Key} ({kvp.Value}); ";
                        JournalOperator.Instance.DeleteItem(MasterObjectName, Id, kvp.Key);
                    }
                }
            }

            m_log.WriteLog(LogLevel.DETAIL, removedFromDbMessage);
            m_log.WriteLog(LogLevel.DETAIL, scheduledForRemovalMessage);
        }

        bool LoadProperties(IEnumerable<ItemChange> itemChangeCollection, out Dictionary<ItemChange, string> toSkip)
        {
            HashSet<string> itemClasses = new HashSet<string>();
            // negation starts empty for any non-empty input and is only ever reset to empty
            // afterwards. So the result is false only for an empty collection, and the log then
            // says properties were NOT loaded.
            string negation = itemChangeCollection.Count() > 0 ? string.Empty : "NOT ";

            toSkip = new Dictionary<ItemChange, string>();
            foreach (var itemChange in itemChangeCollection)
            {
                PropertySet properties;
                try
                {
                    // Each check below stops processing of this change; missing ids, missing items
                    // and missing classes are also recorded in toSkip with their reason.
                    if (itemChange.ItemId == null)
                    {
                        m_log.WriteLog(LogLevel.ERROR, "Item id is null, skipping properties loading.");
                        if (!toSkip.ContainsKey(itemChange))
                        {
                            toSkip.Add(itemChange, "Item id is null, skipping properties loading.");
                        }
                        continue;
                    }

                    if (itemChange.ChangeType == ChangeType.Delete)
                    {
                        m_log.WriteLog(LogLevel.DETAIL, $"Loading properties skipped for deleted item ID={itemChange.ItemId.UniqueId}.");
                        continue;
                    }

                    if (itemChange.ChangeType == ChangeType.ReadFlagChange)
                    {
                        m_log.WriteLog(LogLevel.DETAIL, $"Loading properties skipped for read flag changed item ID={itemChange.ItemId.UniqueId}.");
                        continue;
                    }

                    if (itemChange.Item == null)
                    {
                        m_log.WriteLog(LogLevel.ERROR, $"Item is null, skipping ID={itemChange.ItemId.UniqueId}.");
                        TryAdd(toSkip, itemChange, $"Item is null, skipping ID={itemChange.ItemId.UniqueId}.");
                        continue;
                    }

                    if (itemChange.Item.ItemClass == null)
                    {
                        m_log.WriteLog(LogLevel.ERROR, $"Item class is null, skipping ID={itemChange.ItemId.UniqueId}.");
                        TryAdd(toSkip, itemChange, $"Item class is null, skipping ID={itemChange.ItemId.UniqueId}.");
                        continue;
                    }

                    // A class is loaded only once, because a single load call below covers every
                    // change of that class.
                    if (itemClasses.Contains(itemChange.Item.ItemClass))
                    {
                        continue;
                    }
                }
                catch (Exception e)
                {
                    // Reading ItemClass or other item data can throw, for example when the server
                    // did not return it; the change is then skipped with the exception's message.
                    m_log.WriteLog(LogLevel.ERROR, $"ItemClass not loaded for item ID={itemChange.ItemId.UniqueId}. Error: {e.Message}");
                    TryAdd(toSkip, itemChange, e.Message);
                    continue;
                }

                // The property set is chosen from this item, and the same set is used for all
                // items of its class.
                properties = IpmItemBase.GetPropertySet(itemChange.Item);
                
                m_log.WriteLog(LogLevel.DETAIL, "Going to load properties for items of class " + itemChange.Item.ItemClass + $" in folder {DisplayName}");
                itemClasses.Add(itemChange.Item.ItemClass);

                // Tries one batched load for the whole class first; if that fails, it falls back
                // to loading each item of the class on its own.
                if (!LoadAllPropertiesAtOnce(itemChangeCollection, properties, itemChange.Item.ItemClass))
                {
                    if (LoadPropertiesOneByOne(itemChangeCollection, properties, itemChange.Item.ItemClass, toSkip))
                    {
                        negation = string.Empty;
                    }
                }
                else
                {
                    negation = string.Empty;
                }
            }

            m_log.WriteLog(LogLevel.INFO, $"User {MasterObjectName} has {itemChangeCollection.Count()} items changed in {DisplayName} folder. Properties were {negation}loaded for all item changes");

            return string.IsNullOrEmpty(negation);
        }

        bool LoadAllPropertiesAtOnce(IEnumerable<ItemChange> itemChangeCollection, PropertySet properties, string itemClass)
        {
            try
            {
                int startIndex = 0;
                // The window starts at the total number of changes, across all classes, so the
                // first request covers every matching item at once.
                int itemsToProcess = itemChangeCollection.Count();

                bool allLoaded = true;

                do
                {
                    // Picks the items of this class whose size is below the limit, set in MiB and
                    // converted to bytes, then applies the current window. The query is lazy and
                    // is evaluated again by each use below.
                    IEnumerable<Item> selectedItems = Enumerable.Take(Enumerable.Skip(Enumerable.Select(Enumerable.Where(itemChangeCollection, change => change.Item != null && ExItem.GetPropertyValue(() =>
                    {
                        return change.Item.Size;
                    }) < MigratorSettings.Instance.MessageSizeLimit * 1024 * 1024 &&
                                        itemClass.Equals(GetItemClass(change))), change => change.Item), startIndex), itemsToProcess);
                    m_log.WriteLog(LogLevel.DETAIL, $"Loading properties for {selectedItems.Count()} from {itemsToProcess} {itemClass} starting at index {startIndex}. Skipping messages with size greater or equal to {MigratorSettings.Instance.MessageSizeLimit}MiB");
                    TraceBatch loadTrace = ExTraceListener.Instance.StartTrace("Batch");
                    ServiceResponseCollection<ServiceResponse> responseCollection;
                    try
                    {
                        // One request loads the property set for every selected item; the trace is
                        // kept only when the request throws.
                        responseCollection = ExchangeConnector.BackoffCall(() => m_folder.Service.LoadPropertiesForItems(selectedItems, properties), true);
                        ExTraceListener.Instance.DiscardTrace(loadTrace);
                    }
                    catch (Exception)
                    {
                        ExTraceListener.Instance.SaveTrace(loadTrace);
                        throw;
                    }


                    m_log.WriteLog(LogLevel.DETAIL, $"Overall result of loading properties: {responseCollection.OverallResult}");

                    if (responseCollection.OverallResult == ServiceResult.Success)
                    {
                        // Moves the window on and shrinks it at the end, measured against the
                        // whole change collection. For example, with 10 changes a successful first
                        // call gives startIndex 10 and a window of 0, so the loop ends and the
                        // method returns true.
                        startIndex += itemsToProcess;
                        if (startIndex + itemsToProcess > itemChangeCollection.Count())
                        {
                            itemsToProcess = itemChangeCollection.Count() - startIndex;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < responseCollection.Count; i++)
                        {
                            if (responseCollection[i].ErrorCode != ServiceError.NoError)
                            {
                                m_log.WriteLog(LogLevel.ERROR, $"Response[{i}]: {LogUtils.DumpExServerResponse(responseCollection[i])}");
                                
                                // The last failing response decides: ServerBusy keeps retrying,
                                // and any other error stops the loop, so the batch counts as not
                                // loaded.
                                allLoaded = responseCollection[i].ErrorCode == ServiceError.ErrorServerBusy;

                                // When the server gets busy part way through, the window and later
                                // sync pages shrink to the count before that response. For
                                // example, a window of 100 with response 40 busy retries with 40
                                // items from the same start index.
                                if (i > 0 && i < itemsToProcess && allLoaded)
                                {
                                    SyncItemCount = i;
                                    itemsToProcess = i;
                                    m_log.WriteLog(LogLevel.DETAIL, $"Number of items synced at once decreased to {i}");
                                }
                            }
                        }

                        if(allLoaded)
                        {
                            m_log.WriteLog(LogLevel.ERROR, $"Sleeping for a while due to Exchange error. Properties will be requested again.");
                            // Pauses before the same window is requested again.
                            Thread.Sleep(1000);
                        }
                    }
                }
                while (itemsToProcess > 0 && allLoaded);

                // True only when the window ran down to zero, meaning every part of the collection
                // succeeded.
                return itemsToProcess == 0;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, "Attempt to load properties for all items at once failed. Error: " + e.ToString());
                return false;
            }
        }

        void TryAdd(Dictionary<ItemChange, string> toSkip, ItemChange itemChange, string message)
        {
            // The first reason recorded for a change is kept; later reasons are only logged.
            if (toSkip.ContainsKey(itemChange))
            {
                m_log.WriteLog(LogLevel.DETAIL, $"Message is already skip list. ID={itemChange.ItemId.UniqueId}");
                return;
            }

            toSkip.Add(itemChange, message);
        }

        bool LoadPropertiesOneByOne(IEnumerable<ItemChange> itemChangeCollection, PropertySet properties, string itemClass, Dictionary<ItemChange, string> toSkip)
        {
            m_log.WriteLog(LogLevel.DETAIL, $"Loading properties for {itemClass} one by one. Skipping messages with size greater or equal to {MigratorSettings.Instance.MessageSizeLimit}MiB");

            // These checks only log; processing continues, and a null collection ends up in the
            // catch below.
            if (itemClass == null)
            {
                m_log.WriteLog(LogLevel.ERROR, "Item class string is null.");
            }

            if (itemChangeCollection == null)
            {
                m_log.WriteLog(LogLevel.ERROR, "Item change collection is null.");
            }

            if (properties == null)
            {
                m_log.WriteLog(LogLevel.ERROR, "Properties set is null.");
            }

            if (toSkip == null)
            {
                m_log.WriteLog(LogLevel.ERROR, "ToSkip dictionary is null.");
            }

            bool allLoaded = true;

            try
            {
                foreach (var itemChange in itemChangeCollection)
                {
                    if (itemChange == null)
                    {
                        m_log.WriteLog(LogLevel.ERROR, "Item change object is null, skipping.");
                        continue;
                    }

                    if (itemChange.ItemId == null)
                    {
                        m_log.WriteLog(LogLevel.ERROR, "Item id in change is null, change type id " + itemChange.ChangeType.ToString() + ", skipping.");
                        continue;
                    }

                    try
                    {
                        // Applies the same filters as the batch load: no item, size at or above
                        // the limit, or another class. Such items are passed over without being
                        // added to toSkip.
                        if (itemChange.Item == null || ExItem.GetPropertyValue(() =>
                            {
                                return itemChange.Item.Size;
                            }) >= MigratorSettings.Instance.MessageSizeLimit * 1024 * 1024
                            || !itemChange.Item.ItemClass.Equals(itemClass))
                        {
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        m_log.WriteLog(LogLevel.ERROR, $"Failed to check if properties should be loaded for item: {itemChange.ItemId.UniqueId}. Error: " + e.ToString());
                        Statistics.SetItemStatus(MasterObjectStats, Id, itemChange.ItemId.UniqueId, Statistics.StatusType.ERROR, e.Message);
                        TryAdd(toSkip, itemChange, e.Message);
                        continue;
                    }

                    TraceBatch loadTrace = ExTraceListener.Instance.StartTrace("Single");
                    try
                    {
                        // If the full load fails, the item is marked as an error in the statistics
                        // before recovery is attempted, and the mark stays even if recovery
                        // succeeds.
                        itemChange.Item.Load(properties);
                        ExTraceListener.Instance.DiscardTrace(loadTrace);
                    }
                    catch (Exception e)
                    {
                        ExTraceListener.Instance.SaveTrace(loadTrace);
                        Statistics.SetItemStatus(MasterObjectStats, Id, itemChange.ItemId.UniqueId, Statistics.StatusType.ERROR, e.Message);
                        m_log.WriteLog(LogLevel.ERROR, $"Failed to load all properties for single item: {itemChange.ItemId.UniqueId}. Error: " + e.ToString());
                        
                        try
                        {
                            // Recovery loads the properties one at a time; the item is skipped
                            // only if at least one property still cannot be loaded.
                            if (!LoadAvailablePropertiesForItem(itemChange.Item, properties))
                            {
                                TryAdd(toSkip, itemChange, e.Message);
                            }
                        }
                        catch (Exception e2)
                        {
                            m_log.WriteLog(LogLevel.ERROR, $"Failed to load available properties for single item: {itemChange.ItemId.UniqueId}. Error: " + e2.ToString());
                            TryAdd(toSkip, itemChange, e2.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only when something outside the per-item handlers throws. Every change
                // that has an item is then marked as an error and skipped, and the method returns
                // false.
                m_log.WriteLog(LogLevel.ERROR, "Failed to load properties for item changes collection. Error: " + e.ToString());
                allLoaded = false;

                if (itemChangeCollection == null)
                {
                    m_log.WriteLog(LogLevel.ERROR, "ItemChangeCollection is null.");
                }
                else
                {
                    foreach (var itemChange in itemChangeCollection)
                    {
                        if (itemChange == null)
                        {
                            m_log.WriteLog(LogLevel.ERROR, "ItemChange is null.");
                            continue;
                        }

                        if (itemChange.Item == null)
                        {
                            m_log.WriteLog(LogLevel.ERROR, "Item from change is null.");
                            continue;
                        }

                        Statistics.SetItemStatus(MasterObjectStats, Id, itemChange.ItemId.UniqueId, Statistics.StatusType.ERROR, e.Message);
                        TryAdd(toSkip, itemChange, e.Message);
                    }
                }
            }

            // Stays true unless the outer catch ran; failures of single items show up in toSkip
            // instead.
            return allLoaded;
        }

        bool LoadAvailablePropertiesForItem(Item item, PropertySet propertySet)
        {
            // Properties already loaded on the item are not requested again.
            System.Collections.ObjectModel.Collection<PropertyDefinitionBase> loaded = item.GetLoadedPropertyDefinitions();

            bool ret = true;
            foreach (var element in propertySet)
            {
                if (!loaded.Contains(element))
                {
                    // Each missing property is requested on its own, together with the first-class
                    // properties. One failing property therefore does not block the others, and
                    // whatever did load stays on the item.
                    PropertySet set = new PropertySet(PropertySet.FirstClassProperties) { element };
                    try
                    {
                        item.Load(set);
                    }
                    catch (Exception x)
                    {
                        string name = string.Empty;

                        // The name used in the log depends on the kind of definition; any other
                        // kind is logged with an empty name.
                        PropertyDefinition prop = element as PropertyDefinition;
                        if (prop != null)
                        {
                            name = prop.Name;
                        }
                        else
                        {
                            ExtendedPropertyDefinition eprop = element as ExtendedPropertyDefinition;
                            if (eprop != null)
                            {
                                name = eprop.Name;
                            }
                        }

                        m_log.WriteLog(LogLevel.ERROR, $"Property {name} cannot be loaded for item {item.ItemClass} on {MigratorSettings.Instance.ExchangeServerVersion}. Error: {x.Message}");

                        ret = false;
                    }
                }
            }

            return ret;
        }

        bool SkipMessageBeforeLoadingProperties(ItemChange change, bool reportAlreadyMigratedAsError)
        {
            // A change whose id was already returned in this run is dropped first, before any
            // other rule.
            if (change.ItemId != null)
            {
                if (m_alreadyMigratedIdList.Contains(change.ItemId.UniqueId))
                {
                    if (reportAlreadyMigratedAsError)
                    {
                        m_log.WriteLog(LogLevel.ERROR, "Item " + change.ItemId.UniqueId + " skipped, because it is already migrated.");
                    }

                    return true;
                }
            }

            // unknownCount is local and starts at zero, so every change without an id is labelled
            // "1 Unknown ID".
            int unknownCount = 0;
            string itemId = change.ItemId == null ? $"{++unknownCount} Unknown ID" : change.ItemId.UniqueId;
            switch (change.ChangeType)
            {
                // Deletions always pass, whatever their date.
                case ChangeType.Delete:
                    {
                        return false;
                    }
                // The change is recorded in the statistics as an error and dropped, because EWS
                // provides no item to migrate here.
                case ChangeType.ReadFlagChange:
                    {
                        MasterObjectStats.AddItem(Id, itemId, change.ChangeType, string.Empty, "Unknown(ReadFlagChange)");
                        MasterObjectStats.SetItemStatus(Id, itemId, Statistics.StatusType.ERROR, "Item not provided by EWS API in ReadFlagChange");
                        m_log.WriteLog(LogLevel.ERROR, $"Item " + itemId + " not provided by EWS API in ReadFlagChange");
                        return true;
                    }
            }

            bool skip = false;
            // Calendar and contact folders are never filtered by date; in other folders the
            // received time decides.
            if (isFilteredByTime())
            {
                // Skip message if skipping setting enabled
                skip = MigratorSettings.Instance.SkipByDate(ExItem.GetPropertyValue(() => {
                    return change.Item.DateTimeReceived;
                }));
                if (skip)
                {
                    MasterObjectStats.AddItem(Id, itemId, change.ChangeType, string.Empty, GetItemClass(change));
                    MasterObjectStats.SetSkippedItemStatus(Id, itemId, Statistics.StatusType.OK, "Item skipped by date");
                    m_log.WriteLog(LogLevel.INFO, $"Item {itemId} skipped by date");
                }
            }

            return skip;
        }

        /// <summary>
        /// Returns a label for statistics and comparisons without throwing: "Unknown" when there is
        /// no item, "Unknown(Not set)" when reading the class fails.
        /// </summary>
        string GetItemClass(ItemChange change)
        {
            if (change.Item == null)
            {
                return "Unknown";
            }

            try
            {
                return change.Item.ItemClass;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, $"Missing item class value in fetched message with ID={change.ItemId.UniqueId}, Exception message: {e.Message}");
                return "Unknown(Not set)";
            }
        }

        /// <summary>
        /// Uses the normalised FolderClass, so contact and calendar subfolders are exempt from date
        /// filtering as well.
        /// </summary>
        bool isFilteredByTime()
        {
            string folderClass = FolderClass;
            return folderClass != "IPF.Appointment" && folderClass != "IPF.Contact";
        }

        void LogFiltrationByTime()
        {
            // Only logs the decision; the filtering itself happens in
            // SkipMessageBeforeLoadingProperties.
            if (MigratorSettings.Instance.UseDateFrom || MigratorSettings.Instance.UseDateTo)
            {
                bool itemsFilteredByTime = isFilteredByTime();
                if (itemsFilteredByTime)
                {
                    m_log.WriteLog(LogLevel.DETAIL, "Items will be filtered by time window becuse folder class is " + m_folder.FolderClass);
                }
                else
                {
                    m_log.WriteLog(LogLevel.DETAIL, "Items will not be filtered by time window because folder class is " + m_folder.FolderClass);
                }
            }
            else
            {
                m_log.WriteLog(LogLevel.DETAIL, $"Items filtration by time is turned off.");
            }
        }

        bool SkipMessage(ItemChange change, Dictionary<ItemChange, string> toSkip)
        {
            int unknownCount = 0;
            string itemId = change.ItemId == null ? $"{++unknownCount} Unknown ID" : change.ItemId.UniqueId;

            // Only changes listed in toSkip by the load methods are dropped, and each is recorded
            // as an error with its stored reason.
            if (toSkip.ContainsKey(change))
            {
                MasterObjectStats.AddItem(Id, itemId, change.ChangeType, string.Empty, GetItemClass(change));
                MasterObjectStats.SetItemStatus(Id, itemId, Statistics.StatusType.ERROR, toSkip[change]);
                m_log.WriteLog(LogLevel.ERROR, $"Item " + itemId + " skipped. Reason: " + toSkip[change]);
                return true;
            }

            return false;
        }

        #endregion
    }

    #endregion
}
