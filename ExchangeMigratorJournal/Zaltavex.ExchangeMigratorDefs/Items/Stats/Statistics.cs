// Statistics lives in the journal assembly because items are counted by the EWS ChangeType.
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorDefs.Items.Stats
{
    /// <summary>
    /// Migration statistics: one MasterObjectStats per migrated object (by source address), with its folders and items.
    /// </summary>
    public class Statistics
    {
        /// <summary>
        /// Outcome; each spelling the callers use stands for one of Default, Processed, Ok, Warning, Failed.
        /// </summary>
        public enum StatusType
        {
            Default = 0,
            Processed = 1, PROCESSED = Processed,
            /// <summary>
            /// Alias names share the value, so Status == StatusType.OK is the same test as
            /// StatusType.Ok. ToString of such a value may return any of its names.
            /// </summary>
            Ok = 2, OK = Ok, PASS = Ok, Success = Ok, Successful = Ok, Completed = Ok,
            Warning = 3,
            Failed = 4, FAILED = Failed, FAIL = Failed, Error = Failed, ERROR = Failed
        }

        /// <summary>
        /// Progress; each spelling the callers use stands for one of Queued, Created, Skipped, Migrated.
        /// </summary>
        public enum MigrationState
        {
            Queued = 0,
            Created = 1,
            Skipped = 2,
            /// <summary>
            /// Done sets this value; SetSkippedItemStatus sets Skipped.
            /// </summary>
            Migrated = 3, MIGRATED = Migrated, Done = Migrated, Completed = Migrated
        }

        public enum MigrationAction
        {
            Migrate, Create, Modify, Delete, AlreadyMigrated
        }

        public class CommonStats
        {
            public StatusType Status { get; set; }
            /// <summary>
            /// Starts as empty rather than null. Done relies on this: an object with no message
            /// left ends as Ok.
            /// </summary>
            public string StatusMsg { get; set; } = string.Empty;
            public MigrationState State { get; set; }
        }

        public class ItemStats : CommonStats
        {
            public ChangeType ChangeType { get; set; }
            public string Subject { get; set; }
            public string ItemClass { get; set; }
            public ulong DataSize { get; set; }
        }

        public class FolderStats : CommonStats
        {
            public FolderStats(string path, string folderClass, string id, MigrationAction action, bool takeStackTrace)
            {
                Path = path;
                FolderClass = folderClass;
                Id = id;
                Action = action;
                // Environment.StackTrace is captured only when asked for. The implicit folders
                // that GetItem creates pass false and keep an empty string.
                StackTrace = takeStackTrace ? Environment.StackTrace : string.Empty;
            }

            public string Path { get; }
            public string FolderClass { get; }
            public string Id { get; }
            public MigrationAction Action { get; }
            /// <summary>
            /// Returns Path, so a folder's Subject is the same text as its path.
            /// </summary>
            public string Subject => Path;
            public string StackTrace { get; }
            /// <summary>
            /// Keyed by item id with case-sensitive comparison.
            /// </summary>
            public Dictionary<string, ItemStats> ItemStats { get; } = new Dictionary<string, ItemStats>();
        }

        public class MasterObjectStats : CommonStats
        {
            public MasterObjectStats(string address)
            {
                Address = address;
            }

            public string Address { get; }
            /// <summary>
            /// Keyed by folder id with case-sensitive comparison, unlike the case-insensitive table
            /// of objects by address.
            /// </summary>
            public Dictionary<string, FolderStats> FolderStats { get; } = new Dictionary<string, FolderStats>();

            /// <summary>
            /// Ends the object's migration; an open status becomes Failed when a message was left, else Ok.
            /// </summary>
            public void Done()
            {
                State = MigrationState.Migrated;
                // Only a status still at Default is derived. One set explicitly, such as Warning,
                // is kept. Example: Default with StatusMsg "timeout" becomes Failed, and Default
                // with an empty message becomes Ok.
                if (Status == StatusType.Default)
                {
                    Status = string.IsNullOrEmpty(StatusMsg) ? StatusType.Ok : StatusType.Failed;
                }
            }

            public void AddItem(string fid, string itemId, ChangeType changeType, string subject, string itemClass)
            {
                // GetItem takes the same lock itself. Monitor locks are re-entrant, so nesting
                // them with this lock (as AddDataSize does) cannot deadlock.
                ItemStats item = GetItem(fid, itemId);
                lock (this)
                {
                    item.ChangeType = changeType;
                    item.Subject = subject;
                    item.ItemClass = itemClass;
                }
            }

            public void SetItemStatus(string fid, string itemId, StatusType status, string message)
            {
                ItemStats item = GetItem(fid, itemId);
                lock (this)
                {
                    item.Status = status;
                    item.StatusMsg = message ?? string.Empty;
                }
            }

            public void SetSkippedItemStatus(string fid, string itemId, StatusType status, string message)
            {
                SetItemStatus(fid, itemId, status, message);
                // This State write happens after SetItemStatus has released the lock, so it is not
                // atomic with the status change.
                GetItem(fid, itemId).State = MigrationState.Skipped;
            }

            /// <summary>
            /// Counts items of every folder: (all, failed).
            /// </summary>
            public Tuple<int, int> CountItems()
            {
                // Warning items add only to the total. Only Failed (including its aliases) adds to
                // the failed count.
                int all = 0, failed = 0;
                lock (this)
                {
                    foreach (FolderStats folder in FolderStats.Values)
                    {
                        foreach (ItemStats item in folder.ItemStats.Values)
                        {
                            all++;
                            failed += item.Status == StatusType.Failed ? 1 : 0;
                        }
                    }
                }
                return Tuple.Create(all, failed);
            }

            internal ItemStats GetItem(string fid, string itemId)
            {
                lock (this)
                {
                    if (!FolderStats.TryGetValue(fid, out FolderStats folder))
                    {
                        // An item for an unknown folder id still gets recorded: a folder is
                        // created with the id as both path and id, an empty class, action Migrate
                        // and no stack trace.
                        folder = new FolderStats(fid, string.Empty, fid, MigrationAction.Migrate, false);
                        FolderStats.Add(fid, folder);
                    }
                    if (!folder.ItemStats.TryGetValue(itemId, out ItemStats item))
                    {
                        item = new ItemStats();
                        folder.ItemStats.Add(itemId, item);
                    }
                    return item;
                }
            }
        }

        /// <summary>
        /// Keys are source addresses compared ignoring case. GetStatObject stores a null address
        /// under the empty key.
        /// </summary>
        private readonly Dictionary<string, MasterObjectStats> m_objects = new Dictionary<string, MasterObjectStats>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One process-wide table, so every caller that asks for the same address shares one
        /// MasterObjectStats.
        /// </summary>
        public static Statistics Instance { get; } = new Statistics();

        /// <summary>
        /// The statistics of every object asked for so far.
        /// </summary>
        public List<MasterObjectStats> Objects
        {
            get
            {
                lock (m_objects)
                {
                    // Returns a snapshot list. Objects added later do not appear in it, but the
                    // MasterObjectStats it holds are the live, shared ones.
                    return new List<MasterObjectStats>(m_objects.Values);
                }
            }
        }

        public MasterObjectStats GetStatObject(string sourceAddress)
        {
            lock (m_objects)
            {
                if (!m_objects.TryGetValue(sourceAddress ?? string.Empty, out MasterObjectStats stats))
                {
                    // Address keeps the address exactly as given, including null, while the table
                    // key is the empty string.
                    stats = new MasterObjectStats(sourceAddress);
                    m_objects.Add(sourceAddress ?? string.Empty, stats);
                }
                return stats;
            }
        }

        public static void SetItemStatus(MasterObjectStats stats, string fid, string itemId, StatusType status, string message)
        {
            // A null stats object is allowed and simply records nothing.
            stats?.SetItemStatus(fid, itemId, status, message);
        }

        public static void ChangeState(MasterObjectStats stats, string fid, string itemId, MigrationState state)
        {
            if (stats != null)
            {
                // Unlike the other helpers, this write is made without holding the stats lock.
                stats.GetItem(fid, itemId).State = state;
            }
        }

        public static void AddDataSize(MasterObjectStats stats, string fid, string itemId, ulong size)
        {
            if (stats != null)
            {
                // Holding the lock across the read, add and write keeps concurrent size additions
                // to the same item from being lost.
                lock (stats)
                {
                    stats.GetItem(fid, itemId).DataSize += size;
                }
            }
        }

        public static void AddItem(MasterObjectStats stats, string fid, string itemId, ChangeType changeType, string subject, string itemClass)
        {
            stats?.AddItem(fid, itemId, changeType, subject, itemClass);
        }
    }
}
