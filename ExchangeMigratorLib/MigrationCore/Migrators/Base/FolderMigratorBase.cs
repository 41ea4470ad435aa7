/*
 * Drives the folder-level migration of one master object. Callers enqueue folders into four queues
 * (new, modified, deleted, already migrated), and each folder is also recorded once by id in a
 * shared known-folder map. Migrate applies create, modify, delete and update actions queue by
 * queue, drops any folder whose action fails from the known map, writes a folder mapping file to
 * the target account, and then fetches and migrates items for every folder still known. Abort can
 * run from another thread; it raises an interlocked counter that the item loops poll, and aborts
 * the master object and each known folder. UserMigration sets m_migratedObject in CreateItem, and
 * Explore and Migrate dereference it without a null check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using static Zaltavex.ExchangeMigratorDefs.Items.Stats.Statistics;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.Exceptions;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Common;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;

namespace Zaltavex.ExchangeMigratorLib.MigrationCore.Migrators.Base
{
    public abstract class FolderMigratorBase : IMigrator
    {
        #region Data members

        /// <summary>
        /// Every enqueued folder keyed by Fid, first entry kept on duplicates; only folders still
        /// here after the queued actions get their items migrated, and adds, removes and Abort lock
        /// on this map.
        /// </summary>
        private Dictionary<string, IpfStoreableFolderBase> m_knownFolders = new Dictionary<string, IpfStoreableFolderBase>();
        /// <summary>
        /// Folders excluded from migration, keyed by IFolder.Id; used to rebuild their display path
        /// through parent ids.
        /// </summary>
        private Dictionary<string, IFolder> skippedFolders = new Dictionary<string, IFolder>();

        /// <summary>
        /// Work queues filled by the Enqueue methods and emptied by PerformFolderMigration; one
        /// folder may sit in several queues but appears once in m_knownFolders.
        /// </summary>
        private List<IpfStoreableFolderBase> m_alreadyMigratedFolders = new List<IpfStoreableFolderBase>();
        private List<IpfStoreableFolderBase> m_newFolders = new List<IpfStoreableFolderBase>();
        private List<IpfGroupwareFolder> m_modifiedFolders = new List<IpfGroupwareFolder>();
        private List<IpfRemovedFolder> m_deletedFolders = new List<IpfRemovedFolder>();
        /// <summary>
        /// Collects the UTF-7 name of each folder whose queued action succeeded, serialized to
        /// foldermapping.xml once all four queues are processed.
        /// </summary>
        private FolderMapping m_folderMapping = new FolderMapping();

        protected MasterObjectBase m_migratedObject;
        protected bool m_isPublicFoldersMigration;
        protected Helper m_log;
        /// <summary>
        /// Abort counter where any value above zero means abort; it is read with
        /// CompareExchange(ref m_abort, 0, 0), which returns the current value atomically without
        /// changing it.
        /// </summary>
        private int m_abort = 0;

        #endregion Data members

        public IService Service { get; }
        public MasterObjectStats Statistics { get; set; }

        #region Constructors

        /// <summary>
        /// Only stores the service and creates a logger bound to the source user name;
        /// m_migratedObject and Statistics remain unset until a subclass or caller assigns them.
        /// </summary>
        public FolderMigratorBase(IService service, string sourceUsername)
        {
            Service = service;
            m_log = new Helper(sourceUsername);
        }

        #endregion Constructors

        /// <summary>
        /// Subclasses build the master object here and assign it to m_migratedObject, which the
        /// other members rely on.
        /// </summary>
        public abstract object CreateItem();

        public void Explore()
        {
            m_migratedObject.Explore();
        }

        /// <summary>
        /// Hook called once per Migrate, after the target IMAP service is initialised and before
        /// any folder is processed.
        /// </summary>
        protected virtual void UpdateCategories()
        {
        }

        /// <summary>
        /// Order matters: new folders are created before modifications, deletions and updates, and
        /// both the mapping file and item migration only see folders that survived those steps. An
        /// exception outside the per-folder loop ends the run and is stored in
        /// Statistics.StatusMsg, and the finally block releases the IMAP service and groupware
        /// handles whatever happened.
        /// </summary>
        public virtual void Migrate()
        {
            try
            {
                m_log.WriteLog(LogLevel.Debug, "Starting migration of " + m_migratedObject.GetType().Name + " " + m_migratedObject.SourceAddress);

                // Without a target IMAP service nothing is migrated; the early return still runs
                // the finally block.
                if (false == m_migratedObject.InitTargetImapService())
                {
                    m_log.WriteLog(LogLevel.Error, "Failed to init IMAP client");
                    return;
                }

                UpdateCategories();

                // One context, built from the current settings, is shared by all four folder
                // actions.
                MigrationContext ctx = new MigrationContext(MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials(), MigratorSettings.Instance.GetGroupwareContext());

                // Sorting shallower paths first makes parents get created before their children,
                // e.g. A before A\B before A\B\C.
                m_newFolders.Sort(FolderComparer);
                PerformFolderMigration(ref m_newFolders, (folder) =>
                {
                    return folder.Create(m_migratedObject.SourceAddress, ctx);
                });

                PerformFolderMigration(ref m_modifiedFolders, (folder) =>
                {
                    return folder.Modify(m_migratedObject.SourceAddress, ctx);
                });

                PerformFolderMigration(ref m_deletedFolders, ((folder) =>
                {
                    return folder.Delete(m_migratedObject.SourceAddress, ctx);
                }));

                PerformFolderMigration(ref m_alreadyMigratedFolders, (folder) =>
                {
                    return folder.Update(m_migratedObject.SourceAddress, ctx);
                });

                // Runs after all four queues so the mapping holds every folder whose action
                // returned true.
                CreateFolderMappings();

                // Folders whose queued action returned true stay in the map whichever queue they
                // came from, so each of them goes through item migration here.
                foreach (IpfStoreableFolderBase folder in m_knownFolders.Values)
                {
                    // Abort check between folders: the current folder gets the abort message, the
                    // remaining ones are left untouched, and returning also skips saving the
                    // folder sync state below.
                    if (Interlocked.CompareExchange(ref m_abort, 0, 0) > 0)
                    {
                        m_log.WriteLog(LogLevel.Debug, "Aborting folder " + folder.FullPath + " migration");
                        Statistics.FolderStats[folder.Fid].StatusMsg = "Migration aborted";
                        return;
                    }

                    try
                    {
                        MigrateItems(folder);

                        // Completed is set only when no status message was recorded, so a folder
                        // aborted inside MigrateItems keeps its message instead.
                        if (Statistics != null)
                        {
                            if (string.IsNullOrEmpty(Statistics.FolderStats[folder.Fid].StatusMsg))
                            {
                                Statistics.FolderStats[folder.Fid].State = MigrationState.Completed;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing folder is recorded and logged, and the loop carries on with
                        // the next folder.
                        Statistics.FolderStats[folder.Fid].StatusMsg = ex.Message;
                        m_log.WriteLog(LogLevel.Error, folder.FullPath + " migration failed with error: " + LogUtils.DumpException(ex));
                    }
                }

                // Reached only when the folder loop finishes without an abort.
                JournalOperator.Instance.SetFolderSyncState(m_migratedObject.SourceAddress, m_migratedObject.FolderSyncState);
            }
            catch (Exception ex)
            {
                m_log.WriteLog(LogLevel.Error, string.Format("Unable to migrate user {0}, {1}", m_migratedObject.SourceAddress, ex));
                Statistics.StatusMsg = ex.Message;
            }
            finally
            {
                m_migratedObject.DisposeTargetImapService();

                // Groupware access objects held by groupware folders are disposed here whether
                // migration succeeded, failed or was aborted.
                foreach (IpfStoreableFolderBase folder in m_knownFolders.Values)
                {
                    if (folder is IpfGroupwareFolder groupwareFolder)
                    {
                        ZaltaVexGroupware groupwareAccessClass = groupwareFolder.GetGroupwareAccess(null, out _);
                        if (groupwareAccessClass != null)
                        {
                            groupwareAccessClass.Dispose();
                        }
                    }
                }
            }
        }

        public virtual void AfterMigration()
        {
        }

        /// <summary>
        /// May be called from another thread while Migrate runs: the counter is raised first so
        /// polling loops stop, then the master object, which may still be null, and every known
        /// folder are aborted under the same lock used for adds and removes.
        /// </summary>
        public void Abort()
        {
            Interlocked.Increment(ref m_abort);
            m_migratedObject?.Abort();
            lock (m_knownFolders)
            {
                foreach (IpfFolderBase folder in m_knownFolders.Values)
                {
                    folder.Abort();
                }
            }

            m_log.WriteLog(LogLevel.Debug, "Aborting migration of user " + m_migratedObject?.TargetAddress + ".");
        }

        #region Public methods

        /// <summary>
        /// Each Enqueue variant picks a queue and a label for the trace log; EnqueueFolder also
        /// registers the folder in m_knownFolders.
        /// </summary>
        public void EnqueueAlreadyMigratedFolder(IpfStoreableFolderBase folder)
        {
            EnqueueFolder(folder, ref m_alreadyMigratedFolders, "item inspection", folder.FullPath);
        }

        public void EnqueueNewFolder(IpfStoreableFolderBase folder)
        {
            EnqueueFolder(folder, ref m_newFolders, "creation", folder.FullPath);
        }

        public void EnqueueModifiedFolder(IpfGroupwareFolder folder)
        {
            EnqueueFolder(folder, ref m_modifiedFolders, "modification", folder.FullPath);
        }

        public void EnqueueDeletedFolder(IpfRemovedFolder folder)
        {
            EnqueueFolder(folder, ref m_deletedFolders, "removal", folder.FullPath);
        }

        /// <summary>
        /// Returns null for a null, empty or unknown id instead of throwing KeyNotFoundException.
        /// </summary>
        public IpfStoreableFolderBase GetFolder(string folderId)
        {
            if (string.IsNullOrEmpty(folderId) || !m_knownFolders.ContainsKey(folderId))
                return null;
            return m_knownFolders[folderId];
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Orders by number of path segments first, then segment by segment with culture-sensitive
        /// string comparison; e.g. Inbox sorts before Archive\Old because one segment beats two,
        /// and Inbox\A sorts before Inbox\B.
        /// </summary>
        private int FolderComparer(IpfStoreableFolderBase x, IpfStoreableFolderBase y)
        {
            List<string> xPaths = new List<string>(x.FullPath.Split(Path.DirectorySeparatorChar));
            List<string> yPaths = new List<string>(y.FullPath.Split(Path.DirectorySeparatorChar));

            if (xPaths.Count < yPaths.Count)
                return -1;
            if (xPaths.Count > yPaths.Count)
                return 1;

            for (int i = 0; i < xPaths.Count; i++)
            {
                int compareValue = xPaths[i].CompareTo(yPaths[i]);
                if (compareValue != 0)
                    return compareValue;
            }

            return 0;
        }

        /// <summary>
        /// Works on a copy and clears the queue first, so the queue ends up empty even when actions
        /// fail. A false result or an exception removes the folder from m_knownFolders so it gets
        /// no item migration, and an exception also stores its message in the folder's stats; only
        /// successful folders add their UTF-7 name to the mapping.
        /// </summary>
        private void PerformFolderMigration<FolderType>(ref List<FolderType> folderList, Func<FolderType, bool> action) where FolderType : IpfFolderBase
        {
            List<FolderType> folderListCopy = new List<FolderType>(folderList);
            folderList.Clear();

            foreach (var folder in folderListCopy)
            {
                try
                {
                    if (false == action.Invoke(folder))
                    {
                        lock (m_knownFolders)
                        {
                            m_knownFolders.Remove(folder.Fid);
                        }
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Statistics.FolderStats[folder.Fid].StatusMsg = ex.Message;
                    lock (m_knownFolders)
                    {
                        m_knownFolders.Remove(folder.Fid);
                    }
                    continue;
                }

                m_folderMapping.SetUtf7FolderName(folder.Name, folder.FolderType);
            }
        }

        /// <summary>
        /// Statistics is attached at enqueue time, so a later assignment of Statistics is not seen
        /// by folders already enqueued. A duplicate Fid is added to the queue again but kept only
        /// once in m_knownFolders.
        /// </summary>
        private void EnqueueFolder<EntryType>(EntryType folderEntry, ref List<EntryType> folderList, string actionName, string folderName) where EntryType : IpfStoreableFolderBase
        {
            folderEntry.MasterObjectStatistics = Statistics;
            folderList.Add(folderEntry);

            lock (m_knownFolders)
            {
                if (!m_knownFolders.ContainsKey(folderEntry.Fid))
                    m_knownFolders.Add(folderEntry.Fid, folderEntry);
            }

            m_log.WriteLog(LogLevel.Trace, "Folder " + folderName + " enqueued for " + actionName);
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when a folder with the same id was already
        /// added.
        /// </summary>
        public void AddSkippedFolder(IFolder folder)
        {
            skippedFolders.Add(folder.Id, folder);
        }

        public bool IsInSkippedFolders(string id)
        {
            return skippedFolders.ContainsKey(id);        
        }

        /// <summary>
        /// Walks parent ids upward while each id belongs to a skipped folder, prepending display
        /// names; e.g. skipped C with parent B, and skipped B whose parent A is not skipped, give
        /// B\C. An id that is not skipped gives an empty string.
        /// </summary>
        public string SkippedFolderPath(string id)
        {
            string path = "";
            for (IFolder parent; skippedFolders.TryGetValue(id, out parent); id = parent.ParentFolderId)
            {
                path = Path.Combine(parent.DisplayName, path);
            }
            return path;
        }

        /// <summary>
        /// Fetches batches until FetchItems returns false and migrates each batch, checking for
        /// abort before and after each one. The finally block saves the sync state and finalizes
        /// the folder even on an abort return or an exception, which then reaches the per-folder
        /// catch in Migrate.
        /// </summary>
        private void MigrateItems(IpfStoreableFolderBase folder)
        {
            folder.InitFolderMigration();

            try
            {
                while (folder.FetchItems())
                {
                    if (CheckAbort(folder))
                        return;

                    folder.Migrate(m_migratedObject.SourceAddress);

                    if (CheckAbort(folder))
                        return;
                }
            }
            finally
            {
                // Update sync state to the last valid value
                folder.UpdateSyncState();
                folder.FinalizeFolderMigration();
            }
        }

        /// <summary>
        /// A socket error overrides a user abort, setting its own message and the Completed status
        /// type; a plain abort uses Default. Returns false when neither applies, and SocketError is
        /// read under a lock on the folder.
        /// </summary>
        private bool CheckAbort(IpfStoreableFolderBase folder)
        {
            string abortMessage = string.Empty;

            if (Interlocked.CompareExchange(ref m_abort, 0, 0) > 0)
                abortMessage = "Migration aborted";

            StatusType statusType = StatusType.Default;
            lock (folder)
            {
                if (folder.SocketError)
                {
                    abortMessage = "Socket error";
                    statusType = StatusType.Completed;
                }
            }

            if (string.IsNullOrEmpty(abortMessage))
                return false;

            m_log.WriteLog(LogLevel.Debug, "Aborting folder " + folder.FullPath + " migration");
            Statistics.FolderStats[folder.Fid].StatusMsg = abortMessage;
            folder.Abort(statusType, abortMessage);

            return true;
        }

        /// <summary>
        /// Skips writing when nothing was mapped or serialization yields nothing; otherwise
        /// connects an RCP client with the target credentials, writes foldermapping.xml for the
        /// target address and disconnects even if the write throws.
        /// </summary>
        private void CreateFolderMappings()
        {
            if (m_folderMapping.IsEmpty())
            {
                m_log.WriteLog(LogLevel.Trace, "Skipping creation of foldermapping.xml, because mapping is empty.");
                return;
            }

            string foldermappingXml = m_folderMapping.Serialize();
            if (string.IsNullOrEmpty(foldermappingXml))
            {
                m_log.WriteLog(LogLevel.Error, "foldermapping.xml serialized to empty string, however in memory structure is not empty");
                return;
            }

            RcpClientWrapperImport.IRcpClientWrapper8 rcpClient = RcpUtils.InitRcpClient(MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials(), MigratorSettings.Instance.ZaltavexServerVersion);
            if (null == rcpClient)
            {
                m_log.WriteLog(LogLevel.Error, "Cannot write foldermapping.xml. RCP client is not connected");
                return;
            }

            try
            {
                RcpUtils.WriteAccountConfigFile(m_migratedObject.TargetAddress, rcpClient, foldermappingXml, "foldermapping.xml");
            }
            finally
            {
                rcpClient.Disconnect();
            }
        }

        #endregion Private methods
    }
}
