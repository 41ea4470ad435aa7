/*
 * Every public change goes through Change, which applies it to the in-memory table, group, key and
 * value maps via Apply and, while a journal is open, appends the same change as one escaped line.
 * Open replays such lines through the same Apply, so the file and memory follow one set of rules,
 * and then compacts the file with Rewrite before reopening it for appending. Composite group names
 * join their parts with Separator: items are grouped by user and folder id, revisions by folder id
 * and item id. Access to the maps and the writer is serialized on m_lock, and the single instance
 * is reached through Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zaltavex.ExchangeMigratorJournal.Enums;

namespace Zaltavex.ExchangeMigratorJournal.Core
{
    /// <summary>
    /// Keeps the record of what has been migrated: users, folders, sync states, items, revisions, subscriptions,
    /// mailing lists, folder-permission marks and saved selections. The store is one text file, journal.txt, in the
    /// folder given to Open: every change is appended as a line (operation, table, group, key, value; tab separated),
    /// Open replays the lines and Close rewrites the file with the records only. Without Open it keeps records in memory.
    /// </summary>
    public class JournalOperator
    {
        /// <summary>
        /// Table names are written into every journal line, so renaming one leaves records already
        /// saved under the old name in a table nothing reads.
        /// </summary>
        private const string Users = "user", Folders = "folder", FolderStates = "folderstate", Items = "item", Permissions = "permission",
            Revisions = "revision", Subscriptions = "subscribed", MailingLists = "mailinglist", Selections = "selection";
        /// <summary>
        /// Joins the parts of composite group names and the users of a saved selection.
        /// </summary>
        private const char Separator = '\u001f';

        // table -> group -> key -> value
        private readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> m_tables =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        private readonly object m_lock = new object();
        private string m_fileName;
        /// <summary>
        /// This is null while no journal is open; Change then still updates memory but writes
        /// nothing.
        /// </summary>
        private StreamWriter m_writer;

        private JournalOperator()
        {
        }

        public static JournalOperator Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        /// <summary>
        /// Opens the journal kept in the folder (created when missing) and reads its records.
        /// </summary>
        public void Open(string folder)
        {
            lock (m_lock)
            {
                // Closing first writes and compacts a journal that is already open, and clears its
                // records so they do not mix with the new folder's lines.
                Close();
                Directory.CreateDirectory(folder);
                m_fileName = Path.Combine(folder, "journal.txt");
                if (File.Exists(m_fileName))
                {
                    foreach (string line in File.ReadLines(m_fileName, Encoding.UTF8))
                    {
                        // Escape replaces tabs inside the fields, so a valid line splits into
                        // exactly five parts; lines of any other shape are skipped.
                        string[] fields = line.Split('\t');
                        if (fields.Length == 5)
                        {
                            Apply(fields[0], Unescape(fields[1]), Unescape(fields[2]), Unescape(fields[3]), Unescape(fields[4]));
                        }
                    }
                }
                // The replayed state is written back as set lines only, so deletes and overwritten
                // values do not pile up across runs.
                Rewrite();
                // AutoFlush puts each change on disk as soon as it is written; FileShare.Read lets
                // others read the file while it is open.
                m_writer = new StreamWriter(new FileStream(m_fileName, FileMode.Append, FileAccess.Write, FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };
            }
        }

        /// <summary>
        /// Writes the records and closes the store; the records stay readable in memory until the next Open.
        /// </summary>
        public void Close()
        {
            lock (m_lock)
            {
                // Close does nothing when no journal is open, so calling it twice or before Open
                // has no effect.
                if (m_writer == null)
                {
                    return;
                }
                m_writer.Dispose();
                m_writer = null;
                // Rewrite runs only after the writer is disposed, because it replaces the file the
                // writer held.
                Rewrite();
                m_tables.Clear();
            }
        }

        #region users and folders

        public bool UserExists(string user)
        {
            return HasGroup(Users, user);
        }

        public void AddUser(string user)
        {
            if (!UserExists(user))
            {
                // A user is marked by a group holding one empty key with a null value; the check
                // keeps AddUser from overwriting a hierarchy sync state stored under that same
                // key.
                Set(Users, user, string.Empty, null);
            }
        }

        /// <summary>
        /// Removes the user with its folders, sync states, items and subscriptions.
        /// </summary>
        public void DeleteUser(string user)
        {
            lock (m_lock)
            {
                foreach (string table in new[] { Users, Folders, FolderStates, Subscriptions })
                {
                    DeleteGroup(table, user);
                }
                // Item groups are named user, Separator, folder id, so the prefix ending in
                // Separator selects only this user's groups and not those of a user whose name
                // merely starts the same. ToList copies the names because DeleteGroup removes from
                // the dictionary being enumerated.
                foreach (string group in Groups(Items).Where(g => g.StartsWith(user + Separator, StringComparison.Ordinal)).ToList())
                {
                    DeleteGroup(Items, group);
                }
            }
        }

        public string GetUserFolderSyncState(string user)
        {
            // The hierarchy sync state shares the empty key with the user marker, so it is null
            // for a user who was added but never synced.
            return Get(Users, user, string.Empty);
        }

        public void SetFolderSyncState(string user, string hierarchySyncState)
        {
            Set(Users, user, string.Empty, hierarchySyncState);
        }

        public List<string> GetUserFolderList(string user)
        {
            return Keys(Folders, user);
        }

        public bool FolderExists(string user, string fid)
        {
            lock (m_lock)
            {
                // The result is compared with true because a missing group yields null.
                return GetGroup(Folders, user)?.ContainsKey(fid) == true;
            }
        }

        /// <summary>
        /// The target path the folder was migrated to, or null when the journal has none.
        /// </summary>
        public string GetFolderPath(string user, string fid)
        {
            return Get(Folders, user, fid);
        }

        public void AddFolder(string user, string fid, string fullPath)
        {
            Set(Folders, user, fid, fullPath);
        }

        public void UpdateFolder(string user, string fid, string fullPath)
        {
            Set(Folders, user, fid, fullPath);
        }

        /// <summary>
        /// Removes the folder with its sync state and items.
        /// </summary>
        public void DeleteFolder(string user, string fid)
        {
            lock (m_lock)
            {
                // Revisions are grouped by folder id and item id without the user, and are left in
                // place here.
                Delete(Folders, user, fid);
                Delete(FolderStates, user, fid);
                DeleteGroup(Items, user + Separator + fid);
            }
        }

        public string GetFolderSyncState(string user, string fid)
        {
            return Get(FolderStates, user, fid);
        }

        /// <summary>
        /// Stores the folder's item sync state; null forgets it.
        /// </summary>
        public void UpdateFolderSyncState(string user, string fid, string state)
        {
            if (state == null)
            {
                Delete(FolderStates, user, fid);
            }
            else
            {
                Set(FolderStates, user, fid, state);
            }
        }

        public bool WereFolderPermissionsUpdated(string folderId)
        {
            lock (m_lock)
            {
                // Permission marks are not per user: all of them live in the group with the empty
                // name, keyed by folder id.
                return GetGroup(Permissions, string.Empty)?.ContainsKey(folderId) == true;
            }
        }

        public void FolderPermissionsUpdated(string folderId)
        {
            Set(Permissions, string.Empty, folderId, string.Empty);
        }

        #endregion

        #region items and revisions

        public void SetItem(string user, string fid, string uniqueId, string oid, ItemState state)
        {
            // The state's number is written in front of the target id: a state numbered 2 with oid
            // A17 is stored as 2A17.
            Set(Items, user + Separator + fid, uniqueId, (int)state + oid);
        }

        /// <summary>
        /// The target id of the item, or null when the journal has none.
        /// </summary>
        public string GetItemOid(string user, string fid, string itemId)
        {
            string value = Get(Items, user + Separator + fid, itemId);
            // This strips the state prefix again; a stored value of one character holds a state
            // but no target id, so null is returned.
            return string.IsNullOrEmpty(value) || value.Length == 1 ? null : value.Substring(1);
        }

        public void DeleteItem(string user, string fid, string itemId)
        {
            Delete(Items, user + Separator + fid, itemId);
        }

        /// <summary>
        /// The failed items of the folder: source id to target id (empty when none was created).
        /// </summary>
        public Dictionary<string, string> GetFailedItemList(string user, string fid)
        {
            lock (m_lock)
            {
                var result = new Dictionary<string, string>();
                foreach (var item in GetGroup(Items, user + Separator + fid) ?? new Dictionary<string, string>())
                {
                    // The first character is read back as a digit and compared with the FAILED
                    // state's number.
                    if (item.Value[0] - '0' == (int)ItemState.FAILED)
                    {
                        result.Add(item.Key, item.Value.Substring(1));
                    }
                }
                return result;
            }
        }

        public List<string> GetAllFolderItemIdList(string user, string fid)
        {
            return Keys(Items, user + Separator + fid);
        }

        /// <summary>
        /// Source revision id to target revision id of a document.
        /// </summary>
        public Dictionary<string, string> GetRevisionMap(string fid, string itemId)
        {
            lock (m_lock)
            {
                var group = GetGroup(Revisions, fid + Separator + itemId);
                // A copy is returned, so the caller can change it without touching the journal or
                // racing other threads.
                return group == null ? new Dictionary<string, string>() : new Dictionary<string, string>(group);
            }
        }

        public void AddRevision(string fid, string itemId, string srcRevId, string dstRevId)
        {
            Set(Revisions, fid + Separator + itemId, srcRevId, dstRevId);
        }

        #endregion

        #region subscriptions, mailing lists, selections

        public HashSet<string> GetAlreadySubscribed(string user)
        {
            return new HashSet<string>(Keys(Subscriptions, user));
        }

        public void AddSubscribed(string user, string path)
        {
            Set(Subscriptions, user, path, string.Empty);
        }

        public void RemoveSubscribed(string user, string path)
        {
            Delete(Subscriptions, user, path);
        }

        public void AddMailingList(string name)
        {
            if (!MailingListExists(name))
            {
                // The value records progress, 0 once the list is known and 1 after
                // MailingListMigrated, and MailingListExists is true for both.
                Set(MailingLists, string.Empty, name, "0");
            }
        }

        public bool MailingListExists(string name)
        {
            return Get(MailingLists, string.Empty, name) != null;
        }

        public void MailingListMigrated(string name)
        {
            Set(MailingLists, string.Empty, name, "1");
        }

        /// <summary>
        /// The users saved for the domain, or null when none were saved.
        /// </summary>
        public List<string> LoadSelection(string domain)
        {
            string value = Get(Selections, domain, string.Empty);
            // RemoveEmptyEntries makes a saved empty selection come back as an empty list, which
            // differs from the null returned for a domain never saved.
            return value == null ? null : value.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public void SaveSelection(string domain, List<string> selection)
        {
            // A null selection is saved as an empty one.
            Set(Selections, domain, string.Empty, string.Join(Separator.ToString(), selection ?? new List<string>()));
        }

        #endregion

        #region store

        private Dictionary<string, string> GetGroup(string table, string group)
        {
            // A null group name is looked up as the empty name, matching what Change stores.
            return m_tables.TryGetValue(table, out var groups) && groups.TryGetValue(group ?? string.Empty, out var keys) ? keys : null;
        }

        private IEnumerable<string> Groups(string table)
        {
            // This returns the live key collection and takes no lock, so callers must hold m_lock
            // and must not change the table while enumerating it.
            return m_tables.TryGetValue(table, out var groups) ? groups.Keys : Enumerable.Empty<string>();
        }

        private bool HasGroup(string table, string group)
        {
            lock (m_lock)
            {
                return GetGroup(table, group) != null;
            }
        }

        private List<string> Keys(string table, string group)
        {
            lock (m_lock)
            {
                var keys = GetGroup(table, group);
                return keys == null ? new List<string>() : keys.Keys.ToList();
            }
        }

        private string Get(string table, string group, string key)
        {
            lock (m_lock)
            {
                string value = null;
                // TryGetValue leaves value null when the key is absent, and a missing table or
                // group skips the call, which also gives null.
                GetGroup(table, group)?.TryGetValue(key ?? string.Empty, out value);
                return value;
            }
        }

        private void Set(string table, string group, string key, string value)
        {
            Change("S", table, group, key, value);
        }

        private void Delete(string table, string group, string key)
        {
            Change("D", table, group, key, null);
        }

        private void DeleteGroup(string table, string group)
        {
            Change("G", table, group, null, null);
        }

        private void Change(string operation, string table, string group, string key, string value)
        {
            lock (m_lock)
            {
                // Nulls in group and key become empty strings before both Apply and the written
                // line, so a replay rebuilds the same keys.
                Apply(operation, table, group ?? string.Empty, key ?? string.Empty, value);
                // The line is written only after the change has been applied in memory.
                m_writer?.WriteLine(Line(operation, table, group ?? string.Empty, key ?? string.Empty, value));
            }
        }

        private void Apply(string operation, string table, string group, string key, string value)
        {
            // Any operation creates its table, even a delete, so an empty table can remain.
            if (!m_tables.TryGetValue(table, out var groups))
            {
                m_tables[table] = groups = new Dictionary<string, Dictionary<string, string>>();
            }
            groups.TryGetValue(group, out var keys);
            switch (operation)
            {
                case "S":
                    if (keys == null)
                    {
                        groups[group] = keys = new Dictionary<string, string>();
                    }
                    // A set overwrites an existing value, so only the last value of a key is kept.
                    keys[key] = value;
                    break;
                case "D":
                    // Deleting a missing key or group does nothing.
                    keys?.Remove(key);
                    break;
                case "G":
                    groups.Remove(group);
                    break;
            }
        }

        private void Rewrite()
        {
            // The new content is written to a side file first and only then swapped in, so the old
            // file stays intact until writing has finished.
            string temporary = m_fileName + ".new";
            using (var writer = new StreamWriter(temporary, false, new UTF8Encoding(false)))
            {
                foreach (var table in m_tables)
                {
                    foreach (var group in table.Value)
                    {
                        foreach (var entry in group.Value)
                        {
                            // Each record becomes a set line; null values, such as user markers,
                            // survive through Escape's null form.
                            writer.WriteLine(Line("S", table.Key, group.Key, entry.Key, entry.Value));
                        }
                    }
                }
            }
            if (File.Exists(m_fileName))
            {
                File.Delete(m_fileName);
            }
            File.Move(temporary, m_fileName);
        }

        private static string Line(string operation, string table, string group, string key, string value)
        {
            return operation + "\t" + Escape(table) + "\t" + Escape(group) + "\t" + Escape(key) + "\t" + Escape(value);
        }

        private static string Escape(string text)
        {
            // Null is written as backslash and zero; real backslashes are doubled, so a value that
            // really is backslash and zero is written as three characters and is not read back as
            // null.
            return text == null ? "\\0" : text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private static string Unescape(string text)
        {
            if (text == "\\0")
            {
                return null;
            }
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A backslash takes the next character: t, r and n become tab, carriage return and
                // line feed, any other character stands for itself so a doubled backslash gives
                // one, and a backslash at the very end is kept as is.
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    c = c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c;
                }
                result.Append(c);
            }
            return result.ToString();
        }

        #endregion

        private class Nested
        {
            /// <summary>
            /// The empty static constructor makes the runtime create the instance on first use of
            /// Nested, that is on the first read of Instance, and only once.
            /// </summary>
            static Nested()
            {
            }

            internal static readonly JournalOperator instance = new JournalOperator();
        }
    }
}
