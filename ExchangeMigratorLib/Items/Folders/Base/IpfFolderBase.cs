/*
 * Explores one mailbox's source folder hierarchy and turns each reported change into queued work
 * for the parent migrator. Explore reads well-known folders from an IMAP target and from the
 * source, loads the stored folder sync state and the journaled folder ids, asks the source for
 * hierarchy changes since that state, and filters each change through SkipFolder. It then enqueues
 * create, delete or modify work through the static Create factories. Statistics writes are
 * deferred as closures in a list that runs in a finally block, so entries collected before an
 * exception are still recorded. Abort raises a counter that SkipFolder and the journal loop in
 * Explore poll atomically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Exchange.WebServices.Data;
using System.Threading;
using Zaltavex.ExchangeMigratorDefs;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using static Zaltavex.ExchangeMigratorDefs.Items.Stats.Statistics;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.IMAP;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Common;
using Zaltavex.ExchangeMigratorLib.MasterObjects;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using Zaltavex.ExchangeMigratorLib.MigrationCore.Base;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ExchangeMigratorJournal.Core;
using Newtonsoft.Json;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Base
{
    /// <summary>
    /// Common base for the folder wrappers that Create returns; it holds the raw source folder, the
    /// owning migrator and the master object whose mailbox is being migrated.
    /// </summary>
    public abstract class IpfFolderBase: MigratableItem
    {
        /// <summary>
        /// Abort counter: zero means running and any positive value means aborted. Readers use
        /// Interlocked.CompareExchange(ref m_abort, 0, 0), which reads the value atomically and
        /// never changes it.
        /// </summary>
        protected int m_abort = 0;
        protected IService m_sourceService;
        protected IFolder m_rawFolder;
        protected Helper m_log;

        private IMigrator m_parentMigrator;
        private string m_parentFolderId;
        private readonly bool takeStackTrace;

        public MasterObjectStats MasterObjectStatistics { get; set; }
        public virtual string GwFid { get; set; }
        public string GwGid { get; set; }
        public virtual bool IsRootFolder => false;
        public MasterObjectBase MasterObject { get; private set; }
        /// <summary>
        /// Resolved again on every access by asking the parent migrator with the stored parent id;
        /// null when that id is empty, for example when the wrapper was built without a raw folder.
        /// </summary>
        public IpfStoreableFolderBase ParentFolder => string.IsNullOrEmpty(m_parentFolderId) ? null : m_parentMigrator.GetFolder(m_parentFolderId);
        public ZaltaVexFolderType FolderType { get; protected set; }
        /// <summary>
        /// Computed by FolderMapping from the folder type and the raw display name, which is passed
        /// as null when there is no raw folder.
        /// </summary>
        public string Name => FolderMapping.GetDefaultIwName(FolderType, m_rawFolder?.DisplayName);
        /// <summary>
        /// Recurses up through ParentFolder, with one migrator lookup per level. If the parent's
        /// FullPath is A and this Name is B, the result is A and B joined by the platform path
        /// separator.
        /// </summary>
        public virtual string FullPath => ParentFolder == null ? Name : Path.Combine(ParentFolder.FullPath, Name);
        public virtual string Fid => m_rawFolder?.Id;
        /// <summary>
        /// Set by Explore, first to the journaled state (or null for a full sync), then to the
        /// state returned with the change collection.
        /// </summary>
        public string FolderSyncState { get; private set; }

        /// <summary>
        /// The folder may be null; then the log helper is named after the target address and the
        /// parent id stays null. The source service and statistics are taken from the parent
        /// migrator, so parent must not be null.
        /// </summary>
        public IpfFolderBase(MasterObjectBase masterObject, IFolder folder, IMigrator parent)
        {
            m_rawFolder = folder;
            m_parentFolderId = folder?.ParentFolderId;
            m_parentMigrator = parent;
            MasterObject = masterObject;
            MasterObjectStatistics = parent.Statistics;
            m_log = new Helper(folder == null ? MasterObject.TargetAddress : folder.DisplayName);
            // Fid reads m_rawFolder, so this lookup must stay after the assignment above. Only
            // User master objects carry a FolderTypeMap; every other case falls back to Default.
            FolderType = (masterObject is User && !string.IsNullOrEmpty(Fid) && ((User)masterObject).FolderTypeMap.ContainsKey(Fid))
                ? ((User)masterObject).FolderTypeMap[Fid]
                : ZaltaVexFolderType.Default;

            m_sourceService = parent.Service;
        }
        /// <summary>
        /// Builds a new wrapper over the same raw folder, migrator, master object, statistics and
        /// source service as the given wrapper, with its own log helper.
        /// </summary>
        public IpfFolderBase(IpfFolderBase folder)
        {
            m_rawFolder = folder.m_rawFolder;
            m_parentFolderId = folder.m_parentFolderId;
            m_parentMigrator = folder.m_parentMigrator;
            MasterObject = folder.MasterObject;
            MasterObjectStatistics = folder.MasterObjectStatistics;
            m_log = new Helper(m_rawFolder == null ? MasterObject.TargetAddress : m_rawFolder.DisplayName);
            FolderType = folder.FolderType;

            m_sourceService = folder.m_sourceService;
        }

        /// <summary>
        /// When Add rejects an id already present by throwing ArgumentException, the existing entry
        /// stays unchanged and both actions are only logged. Stack traces are appended only if the
        /// first entry has one.
        /// </summary>
        private void AddToFolderStats(string id, FolderStats stats)
        {
            try
            {
                MasterObjectStatistics.FolderStats.Add(id, stats);
            }
            catch (ArgumentException)
            {
                var origStats = MasterObjectStatistics.FolderStats[id];
                m_log.WriteLog(LogLevel.Info, $"Folder with Id:{id} is already in folderstats. " +
                        $"New action: {{{stats.Action.ToString()} , {stats.Subject}}}, " +
                        $"old action: {{{origStats.Action.ToString()}, {origStats.Subject}}}." +
                        (string.IsNullOrEmpty(origStats.StackTrace) ? "" : $"\nStack trace:{stats.StackTrace}" +
                        $"\nOriginal stack trace: {origStats.StackTrace}"));
            }
        }

        /// <summary>
        /// Queues the wrapper right away but only defers its Create statistics entry. The closure
        /// reads FullPath when it runs, not when it is added.
        /// </summary>
        protected void EnqueueNewFolder(IFolder folder, List<Action> folderStatActionList)
        {
            var storeableFolder = Create(MasterObject, folder, m_parentMigrator);
            m_parentMigrator.EnqueueNewFolder(storeableFolder);
            folderStatActionList.Add(() => AddToFolderStats(folder.Id,
                                    new FolderStats(storeableFolder.FullPath, folder.RawFolderClass, folder.Id,
                                        MigrationAction.Create, takeStackTrace)));

        }
        /// <summary>
        /// Only groupware wrappers are queued for modification. Other folders get a Modify entry
        /// that a second closure marks Ok with an explanatory message. The order matters: the
        /// second closure indexes the entry the first closure adds, so it must run after it.
        /// </summary>
        private void EnqueueModifiedFolder(IFolder folder, List<Action> folderStatActionList)
        {
            var storeableFolder = Create(MasterObject, folder, m_parentMigrator);
            folderStatActionList.Add(() => AddToFolderStats(folder.Id,
                                    new FolderStats(storeableFolder.FullPath, folder.RawFolderClass, folder.Id,
                                        MigrationAction.Modify, takeStackTrace)));
            if (storeableFolder is IpfGroupwareFolder)
            {
                m_parentMigrator.EnqueueModifiedFolder((IpfGroupwareFolder)storeableFolder);
            }
            else
            {
                folderStatActionList.Add(() =>
                {
                    MasterObjectStatistics.FolderStats[folder.Id].StatusMsg = "Modification of other than groupware " +
                        "folder is not implemented.";
                    MasterObjectStatistics.FolderStats[folder.Id].Status = StatusType.Ok;
                });
            }
        }
        /// <summary>
        /// Only the id is known here, so the statistics entry has an empty folder class and the
        /// path comes from the IpfRemovedFolder wrapper.
        /// </summary>
        private void EnqueueDeletedFolder(string folderId, List<Action> folderStatActionList)
        {
            var removedFolder = Create(MasterObject, folderId, m_parentMigrator);
            m_parentMigrator.EnqueueDeletedFolder(removedFolder);
            folderStatActionList.Add(() => AddToFolderStats(folderId,
                                        new FolderStats(removedFolder.FullPath, "", folderId, MigrationAction.Delete, takeStackTrace)));
        }
        /// <summary>
        /// Queues an existing wrapper and defers its AlreadyMigrated entry, keyed by the wrapper's
        /// Fid.
        /// </summary>
        private void EnqueueAlreadyMigratedFolder(IpfStoreableFolderBase storeableFolder, List<Action> folderStatActionList)
        {
            m_parentMigrator.EnqueueAlreadyMigratedFolder(storeableFolder);
            folderStatActionList.Add(() => AddToFolderStats(storeableFolder.Fid, new FolderStats(storeableFolder.FullPath,
                storeableFolder.RawFolderClass, storeableFolder.Fid, MigrationAction.AlreadyMigrated, takeStackTrace)));
        }
        /// <summary>
        /// Re-binds a journaled folder id in the source. If SkipFolder matches, it returns early
        /// and SkipFolder has already queued its own entry. ErrorFolderNotFound falls through with
        /// folder still null, and so does a bind that returns null without throwing; both cases are
        /// queued as deleted. Any other service error or exception is recorded as Failed and the
        /// folder is dropped.
        /// </summary>
        private void EnqueueAlreadyMigratedFolder(string folderId, Dictionary<WellKnownFolderName, IFolder> standardFolderListSource, List<Action> folderStatActionList)
        {
            IFolder folder = null;
            IpfStoreableFolderBase storeableFolder = null;
            try
            {
                folder = m_sourceService.Bind(folderId);
                if (SkipFolder(folder, MigrationAction.AlreadyMigrated, standardFolderListSource, folderStatActionList)) return;
            }
            catch (ServiceResponseException e)
            {
                m_log.WriteLog(LogLevel.Error, $"Attempt to bind folder with ID={folderId} failed with code={e.ErrorCode}, message: {e.Message}");
                if (e.ErrorCode != ServiceError.ErrorFolderNotFound)
                {
                    m_log.WriteLog(LogLevel.Info, $"Folder ID={folderId} migration will be skipped");
                    folderStatActionList.Add(() =>
                            ReportFolderState(folderId, null, MigrationAction.AlreadyMigrated, StatusType.Failed, "Source folder not found",
                            MigrationState.Queued));
                    return;
                }
            }
            catch (Exception ex)
            {
                m_log.WriteLog(LogLevel.Error, $"Attempt to bind folder with ID={folderId} failed with error: {ex.Message}. Folder migration will be skipped");
                folderStatActionList.Add(() =>
                        ReportFolderState(folderId, null, MigrationAction.AlreadyMigrated, StatusType.Failed, ex.Message,
                        MigrationState.Queued));
                return;
            }
            if (folder != null)
            {
                storeableFolder = Create(MasterObject, folder, m_parentMigrator);
                EnqueueAlreadyMigratedFolder(storeableFolder, folderStatActionList);
            }
            else
            {
                m_log.WriteLog(LogLevel.Error, $"Already migrated folder {folderId} will be enqueued as deleted (it doesn't exist in source service)");
                EnqueueDeletedFolder(folderId, folderStatActionList);
            }
        }

        /// <summary>
        /// Runs the closures in the order they were added, which the modify path in
        /// EnqueueModifiedFolder depends on.
        /// </summary>
        private void RunFolderStatsActions(List<Action> folderStatsActions)
        {
            foreach (var statsAction in folderStatsActions)
            {
                statsAction();
            }
        }
        /// <summary>
        /// The folder is registered as skipped with the migrator at once, while its statistics
        /// entry is deferred, so later changes in the same pass can find the parent through
        /// IsInSkippedFolders.
        /// </summary>
        private void AddfolderToSkipped(List<Action> folderStatsActionList, IFolder folder, MigrationAction action, string msg)
        {
            folderStatsActionList.Add(() =>
                ReportFolderState(folder.Id, folder, action, StatusType.Ok, msg, MigrationState.Skipped));
            m_parentMigrator.AddSkippedFolder(folder);
        }
        /// <summary>
        /// Checks run in a fixed order and the first match decides. A null folder returns false, so
        /// Delete changes, which may have no folder, always reach deletion. An abort returns true
        /// with a Queued entry but does not register the folder as skipped.
        /// </summary>
        private bool SkipFolder(IFolder folder, MigrationAction action, Dictionary<WellKnownFolderName,
            IFolder> standardFolderListSource, List<Action> folderStatsActionList)
        {
            if (folder == null) return false;
            if (Interlocked.CompareExchange(ref m_abort, 0, 0) > 0)
            {
                m_log.WriteLog(LogLevel.Error, $"Migration of folder ID = {folder.Id} for " +
                    $"{MasterObject.GetType().Name} {MasterObject.SourceAddress} aborted");
                folderStatsActionList.Add(() => ReportFolderState(folder.Id, folder, action,
                                        StatusType.Ok, "Migration Aborted", MigrationState.Queued));
                return true;
            }
            // A folder whose parent id is registered as skipped is registered too, so the skip
            // spreads down every level of the subtree.
            if (m_parentMigrator.IsInSkippedFolders(folder.ParentFolderId))
            {
                m_log.WriteLog(LogLevel.Error, $"Migration of folder skipped because its parent was skipped: {SkippedFolderPath(folder)}");
                AddfolderToSkipped(folderStatsActionList, folder, action,
                    $"Skipped because of its parent was skipped");
                return true;
            }
            // For Exchange sources, junk mail, recipient cache and sync issues are matched by id
            // against the bound well-known folders. A name that failed to bind is missing from the
            // map and never matches.
            if (MigratorSettings.Instance.MigrationSource == MigrationSourceType.Exchange ||
                MigratorSettings.Instance.MigrationSource == MigrationSourceType.ExchangeOnline
                )
            {
                if (standardFolderListSource.ContainsKey(WellKnownFolderName.JunkEmail) && folder.Id.Equals(standardFolderListSource[WellKnownFolderName.JunkEmail].Id))
                {
                    m_log.WriteLog(LogLevel.Error, $"Migration of ~spam folder skipped");
                    AddfolderToSkipped(folderStatsActionList, folder, action, "Spam Skipped");
                    return true;
                }
                if (standardFolderListSource.ContainsKey(WellKnownFolderName.RecipientCache) && folder.Id.Equals(standardFolderListSource[WellKnownFolderName.RecipientCache].Id))
                {
                    m_log.WriteLog(LogLevel.Error, $"Migration of RecipientCache folder skipped");
                    AddfolderToSkipped(folderStatsActionList, folder, action, "RecipientCache skipped");
                    return true;
                }
                if (standardFolderListSource.ContainsKey(WellKnownFolderName.SyncIssues) && folder.Id.Equals(standardFolderListSource[WellKnownFolderName.SyncIssues].Id))
                {
                    m_log.WriteLog(LogLevel.Error, $"Migration of SyncIssues skipped");
                    AddfolderToSkipped(folderStatsActionList, folder, action, "SyncIssues skipped");
                    return true;
                }
            }
            // Matched by display name, and only for Exchange Online sources.
            if (MigratorSettings.Instance.MigrationSource == MigrationSourceType.ExchangeOnline && folder.DisplayName.Equals("PersonMetadata")) 
            {
                m_log.WriteLog(LogLevel.Error, $"Migration of PersonMetadata folder skipped");
                AddfolderToSkipped(folderStatsActionList, folder, action, "PersonMetadata Skipped");
                return true;
            }

            // Public folder master objects never take this branch, even when the id matches.
            if (!(MasterObject is PublicFolders) && standardFolderListSource.ContainsKey(WellKnownFolderName.DeletedItems)
                        && folder.Id.Equals(standardFolderListSource[WellKnownFolderName.DeletedItems].Id))
            {
                m_log.WriteLog(LogLevel.Error, $"Migration of DeletedItems {(!MigratorSettings.Instance.MigrateDeletedItems ? "" : "NOT ")}skipped.");
                if (!MigratorSettings.Instance.MigrateDeletedItems)
                {
                    AddfolderToSkipped(folderStatsActionList, folder, action, "Deleted Items Skipped");
                    return true;
                }
                else
                {
                    // An allowed DeletedItems folder returns here, so the scope and folder class
                    // checks below never apply to it.
                    return false;
                }
            }
            // Scope 1 drops groupware folders and scope 2 drops everything else.
            // IsGroupwareFolder(null) is false, so with scope 2 a folder with a null class is
            // caught here with "E-mail folders skipped" and never reaches the null check below.
            if (MigratorSettings.Instance.MigrationScope == 1 && IsGroupwareFolder(folder.FolderClass))
            {
                AddfolderToSkipped(folderStatsActionList, folder, action, "Groupware folders skipped");
                return true;
            }
            if (MigratorSettings.Instance.MigrationScope == 2 && !IsGroupwareFolder(folder.FolderClass))
            {
                AddfolderToSkipped(folderStatsActionList, folder, action, "E-mail folders skipped");
                return true;
            }
            // Reached with a null class only when the scope is neither 2 nor 1 with a groupware
            // class; the null check must come before the Equals call that follows.
            if (folder.FolderClass == null)
            {
                m_log.WriteLog(LogLevel.Error, $"Folder with null folder class skipped: {SkippedFolderPath(folder)}");
                AddfolderToSkipped(folderStatsActionList, folder, action, $"Folder with null folder class skipped");
                return true;
            }
            if (folder.FolderClass.Equals("IPF.Journal"))
            {
                m_log.WriteLog(LogLevel.Error, $"Migration of IPF.Journal folder skipped: {SkippedFolderPath(folder)}");
                AddfolderToSkipped(folderStatsActionList, folder, action, $"Folder of type IPF.Journal skipped");
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Update and ReadFlagChange both map to Modify. Explore calls this for every change before
        /// its switch, so an unknown change type throws out of the loop, and the finally block
        /// still records the statistics collected so far.
        /// </summary>
        private MigrationAction ConvertChangeType(ChangeType changeType)
        {
            switch (changeType)
            {
                case ChangeType.Create:
                    return MigrationAction.Create;
                case ChangeType.Delete:
                    return MigrationAction.Delete;
                case ChangeType.Update:
                    return MigrationAction.Modify;
                case ChangeType.ReadFlagChange:
                    return MigrationAction.Modify;
                default:
                    throw new Exception($"Unknown change type {changeType}");
            }
        }

        /// <summary>
        /// Joins the path the migrator returns for the parent id with this folder's display name.
        /// It is used for any folder in status reports, not only skipped ones.
        /// </summary>
        private string SkippedFolderPath(IFolder subfolder)
        {
            return Path.Combine(m_parentMigrator.SkippedFolderPath(subfolder.ParentFolderId), subfolder.DisplayName);
        }
        /// <summary>
        /// Uses an empty path and class when no folder object is available. The entry goes through
        /// AddToFolderStats, so a duplicate id is logged instead of thrown.
        /// </summary>
        private void ReportFolderState(string id, IFolder folder, MigrationAction action, StatusType status, string msg, MigrationState state = MigrationState.Queued)
        {
            var folderPath = folder == null ? "" : SkippedFolderPath(folder);
            var stats = new FolderStats(folderPath, folder == null ? "" : folder.RawFolderClass, id, action, takeStackTrace)
            {
                State = state,
                Status = status,
                StatusMsg = msg
            };
            AddToFolderStats(id, stats);
        }

        /// <summary>
        /// A null service yields an empty map. Each of the seven names that fails to bind is logged
        /// and left out, so lookups by that name in SkipFolder simply don't match.
        /// </summary>
        private Dictionary<WellKnownFolderName, IFolder> GetStandardFolderList(IService service)
        {
            var dict = new Dictionary<WellKnownFolderName, IFolder>();
            if (service == null) return dict;
            var wellKnownNames = new WellKnownFolderName[] { WellKnownFolderName.JunkEmail, WellKnownFolderName.DeletedItems, WellKnownFolderName.Inbox, WellKnownFolderName.SentItems, WellKnownFolderName.Drafts, WellKnownFolderName.RecipientCache, WellKnownFolderName.SyncIssues };
            foreach (var wellKnownFolderName in wellKnownNames)
            {
                var folder = service.Bind(wellKnownFolderName);
                if (folder == null) m_log.WriteLog(LogLevel.Error, $"Folder {wellKnownFolderName} not bound.");
                else dict.Add(wellKnownFolderName, folder);
            }
            return dict;
        }
        /// <summary>
        /// Connect and Login are short-circuited, so Login runs only after a successful Connect; on
        /// failure the client is disconnected and null is returned. After a failed impersonation of
        /// the target address, the wrapper is disposed and null is returned. The caller owns and
        /// disposes the returned service.
        /// </summary>
        private IService GetTargetService()
        {
            var iwCreds = MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials();
            var zaltaVexImap = new IwImapClient(IwImapClient.ETargetType.ZaltaVex, iwCreds.Hostname, iwCreds.ImapPort, iwCreds.ImapUseTls, !iwCreds.ImapTrustCertificate)
            {
                AuthType = IwImapClient.AuthenticationType.SaslPlain,
                UserName = iwCreds.Username,
                Password = iwCreds.Password
            };
            var connected = zaltaVexImap.Connect() && zaltaVexImap.Login();
            if (!connected)
            {
                m_log.WriteLog(LogLevel.Info, "Unable to connect to IMAP service on ZaltaVex Server " + iwCreds.Hostname);
                zaltaVexImap.Disconnect();
                return null;
            }

            var target = new ImapService(zaltaVexImap);
            try
            {
                target.Impersonate(ConnectingIdType.SmtpAddress, MasterObject.TargetAddress);
                return target;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.Info, "Failed to impersonate as " + MasterObject.TargetAddress + ". Cannot init target service wrapper. Error: " + LogUtils.DumpException(e));
                target.Dispose();
            }
            return null;
        }

        /// <summary>
        /// True only when this folder, its parent and both permission maps are present, the maps
        /// have equal counts, and every key of this folder's map has an equal value under the same
        /// key in the parent's map. Two empty maps count as identical. Example: child {A:p1, B:p2}
        /// against parent {A:p1, C:p2} stops at B, which is not found, and returns false.
        /// </summary>
        protected bool IsIdenticalWithParent()
        {
            bool identical = false;

            m_log.WriteLog(LogLevel.Verbose, "Evaluating parent data");
            if (ParentFolder != null && ParentFolder.m_rawFolder != null && m_rawFolder != null)
            {
                var parent = ParentFolder.m_rawFolder;
                var permissions = m_rawFolder.Permissions;

                if (parent.Permissions != null && permissions != null)
                {
                    identical = parent.Permissions.Count == permissions.Count;
                    foreach (KeyValuePair<string, IFolderPermission> inherited in permissions)
                    {
                        m_log.WriteLog(LogLevel.Verbose, "Search string " + inherited.Key);

                        if (parent.Permissions.TryGetValue(inherited.Key, out IFolderPermission perm) == true)
                        {
                            m_log.WriteLog(LogLevel.Verbose, "Image of " + inherited.Key + " found in parent");

                            if (perm.Equals(inherited.Value))
                            {
                                continue;
                            }

                            identical = false;
                            break;
                        }

                        m_log.WriteLog(LogLevel.Verbose, "Image of " + inherited.Key + " not found, interrupting");
                        identical = false;

                        break;
                    }
                }
            }

            return identical;
        }

        /// <summary>
        /// Exact, case-sensitive match against six classes, the same six that Create maps to
        /// IpfGroupwareFolder.
        /// </summary>
        public static bool IsGroupwareFolder(string FolderClass)
        {
            if (FolderClass == "IPF.Journal" || FolderClass == "IPF.StickyNote" || FolderClass == "IPF.ShortcutFolder" ||
            FolderClass == "IPF.Appointment" || FolderClass == "IPF.Task" || FolderClass == "IPF.Contact")
            {
                return true;
            }
            return false;
        }

        public override void Explore()
        {
            Dictionary<WellKnownFolderName, IFolder> srcStandardFolders;
            Dictionary<WellKnownFolderName, IFolder> tgtStandardFolders;
            List<string> alreadyMigratedFolders;

            // A null target is allowed by using and gives an empty map; the service is disposed as
            // soon as its well-known folders are read.
            using (var target = GetTargetService())
            {
                tgtStandardFolders = GetStandardFolderList(target);
            }
            srcStandardFolders = GetStandardFolderList(m_sourceService);
            // A null state asks the source for the full hierarchy; this happens when there is no
            // source address or the settings say to ignore the stored state.
            FolderSyncState = string.IsNullOrEmpty(MasterObject.SourceAddress) || MigratorSettings.Instance.IgnoreFolderHierarchySyncState ? null : JournalOperator.Instance.GetUserFolderSyncState(MasterObject.SourceAddress);
            // Ids seen in the change list are removed from this list below, so after the loop it
            // holds only journaled folders that this change set did not mention.
            alreadyMigratedFolders = JournalOperator.Instance.GetUserFolderList(MasterObject.SourceAddress);
            m_log.WriteLog(LogLevel.Verbose, "Going to explore " + MasterObject.GetType().Name + " " + MasterObject.SourceAddress + " folder tree using sync state=" + FolderSyncState);

            var collection = m_sourceService.SyncFolderHierarchy(MasterObject.SourceAddress, FolderSyncState);
            // The new state is taken from the collection before any change is processed.
            FolderSyncState = collection.SyncState;
            List<Action> folderStatsActions = new List<Action>();
            // The changes are processed inside try so the finally block still writes all queued
            // statistics if enumeration or enqueueing throws.
            try
            {
                foreach (IFolderChange change in collection)
                {
                    if (string.IsNullOrEmpty(change.Id))
                    {
                        m_log.WriteLog(LogLevel.Info, "In folder change list is change with null folder id");
                        continue;
                    }
                    // Only Delete changes may arrive without a folder object; other change types
                    // without one are ignored.
                    if (change.ChangeType != ChangeType.Delete && change.Folder == null)
                    {
                        m_log.WriteLog(LogLevel.Info, $"In folder change list is change type {change.ChangeType} with null folder");
                        continue;
                    }
                    // The removal happens before the skip check, so skipped folders also drop out
                    // of the remaining journal list.
                    var isAlreadyMigrated = alreadyMigratedFolders.Remove(change.Id);
                    if (SkipFolder(change.Folder, ConvertChangeType(change.ChangeType), srcStandardFolders, folderStatsActions))
                    {
                        // A skipped folder that was not yet journaled is written to the journal
                        // with its path, which places it in the journal folder list the next time
                        // Explore runs.
                        if (!isAlreadyMigrated)
                        {
                            if (change.Folder != null)
                            {
                                var storeableFolder = Create(MasterObject, change.Folder, m_parentMigrator);
                                JournalOperator.Instance.AddFolder(MasterObject.SourceAddress, change.Id, storeableFolder.FullPath);
                            }
                        }
                        continue;
                    }
                    switch (change.ChangeType)
                    {
                        case ChangeType.Create:
                            EnqueueNewFolder(change.Folder, folderStatsActions);
                            break;
                        case ChangeType.Delete:
                            EnqueueDeletedFolder(change.Id, folderStatsActions);
                            break;
                        case ChangeType.Update:
                            EnqueueModifiedFolder(change.Folder, folderStatsActions);
                            break;
                        case ChangeType.ReadFlagChange:
                            EnqueueModifiedFolder(change.Folder, folderStatsActions);
                            break;
                    }
                }
                // Journaled folders with no change this pass are re-bound one by one. After an
                // abort, each remaining id is reported at once (not deferred) as Aborted, and the
                // loop continues so every id still gets an entry.
                foreach (var folderId in alreadyMigratedFolders)
                {
                    if (Interlocked.CompareExchange(ref m_abort, 0, 0) > 0)
                    {
                        m_log.WriteLog(LogLevel.Error, $"Migration of {MasterObject.GetType().Name} {MasterObject.SourceAddress} aborted");
                        ReportFolderState(folderId, null, MigrationAction.AlreadyMigrated, StatusType.Ok, "Aborted");
                        continue;
                    }
                    EnqueueAlreadyMigratedFolder(folderId, srcStandardFolders, folderStatsActions);
                }
                m_log.WriteLog(LogLevel.Verbose, MasterObject.GetType().Name + " " + MasterObject.SourceAddress + " folder tree explored. New sync state=" + FolderSyncState);
            }
            finally
            {
                RunFolderStatsActions(folderStatsActions);
            }
        }

        /// <summary>
        /// Builds a wrapper for a folder known only by id, used for deletions.
        /// </summary>
        public static IpfRemovedFolder Create(MasterObjectBase masterObject, string folderId, IMigrator parentMigrator)
        {
            return new IpfRemovedFolder(masterObject, folderId, parentMigrator);
        }
        /// <summary>
        /// Tags the raw folder with the master object's source address and statistics before
        /// wrapping it. The search folders root is bound on each call, and a case-insensitive id
        /// match returns a search folder wrapper. Otherwise the six groupware classes map to
        /// IpfGroupwareFolder and every other class, including null (which C# routes to default),
        /// maps to IpfMailFolder.
        /// </summary>
        public static IpfStoreableFolderBase Create(MasterObjectBase masterObject, IFolder folder, IMigrator parentMigrator)
        {
            folder.MasterObjectName = masterObject.SourceAddress;
            folder.MasterObjectStats = parentMigrator.Statistics;
            var searchFolder = parentMigrator.Service.BindNoLog(WellKnownFolderName.SearchFolders);
            if (searchFolder != null)
            {
                if (searchFolder.Id.Equals(folder.Id, StringComparison.OrdinalIgnoreCase))
                {
                    return new IpfSearchFolder(masterObject, folder, parentMigrator);
                }
            }
            switch (folder.FolderClass)
            {
                case "IPF.Appointment":
                case "IPF.Contact":
                case "IPF.Journal":
                case "IPF.Task":
                case "IPF.StickyNote":
                case "IPF.ShortcutFolder":
                    return new IpfGroupwareFolder(masterObject, folder, parentMigrator);
                case "IPF.Note.OutlookHomepage":
                default:
                    return new IpfMailFolder(masterObject, folder, parentMigrator);
            }
        }

        /// <summary>
        /// Writes six permission flags, one per line, as a single Error-level log entry.
        /// </summary>
        protected void FlushPermissionsToLogs(IFolderPermission permission)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("CanCreateItems " + permission.CanCreateItems.ToString());
            sb.AppendLine("CanCreateSubFolders " + permission.CanCreateSubFolders.ToString());
            sb.AppendLine("DeleteAllItems " + permission.DeleteAllItems.ToString());
            sb.AppendLine("EditAllItems " + permission.EditAllItems.ToString());
            sb.AppendLine("IsFolderOwner " + permission.IsFolderOwner.ToString());
            sb.AppendLine("ReadFullItemsDetails " + permission.ReadFullItemDetails.ToString());
            
            m_log.WriteLog(LogLevel.Error, sb.ToString());
        }
        /// <summary>
        /// Can be called repeatedly and from another thread. It does not interrupt work in
        /// progress; it only takes effect at the polling points in SkipFolder and in Explore's
        /// journal loop.
        /// </summary>
        public override void Abort()
        {
            Interlocked.Increment(ref m_abort);
        }
    }
}
