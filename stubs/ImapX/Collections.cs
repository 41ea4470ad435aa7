// Stand-in for ImapX.Collections of the ImapX fork: own code written from the callers in this repository; not the vendor's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ImapX.EncodingHelpers;
using ImapX.Enums;

namespace ImapX.Collections
{
    public abstract class ImapObjectCollection<T> : IEnumerable<T>
    {
        protected List<T> List = new List<T>();

        public T this[int index] => List[index];

        public IEnumerator<T> GetEnumerator()
        {
            return Visible.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal virtual IEnumerable<T> Visible => List;
    }

    public class FolderFlagCollection : ImapObjectCollection<string>
    {
        internal FolderFlagCollection(IEnumerable<string> flags)
        {
            List.AddRange(flags);
        }

        internal bool Has(string flag)
        {
            return List.Any(f => f.Equals(flag, StringComparison.OrdinalIgnoreCase) || f.StartsWith(flag + ".", StringComparison.OrdinalIgnoreCase));
        }
    }

    public class MessageFlagCollection : ImapObjectCollection<string>
    {
        internal void Set(IEnumerable<string> flags)
        {
            List.Clear();
            List.AddRange(flags);
        }
    }

    /// <summary>
    /// Folders under one parent. Enumeration leaves out ZaltaVex document folders (flag \Files); they are
    /// reached through CommonFolderCollection.DocumentFolderList.
    /// </summary>
    public class FolderCollection : ImapObjectCollection<Folder>
    {
        internal readonly ImapClient Client;

        internal FolderCollection(ImapClient client, string parentPath)
        {
            Client = client;
            ParentPath = parentPath;
        }

        /// <summary>Raw IMAP path of the folder holding this collection; empty at the root.</summary>
        public string ParentPath { get; internal set; }

        internal List<Folder> All => List;

        internal override IEnumerable<Folder> Visible => List.Where(f => !f.IsDocumentFolder);

        /// <summary>Finds a folder by its raw IMAP path, in this collection and below.</summary>
        public Folder Find(string path)
        {
            foreach (var folder in List)
            {
                if (folder.Path == path)
                {
                    return folder;
                }
                var found = folder.SubFolders.Find(path);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>Creates a folder under ParentPath with its flags and type: CREATE "path" (USE (flags) TYPE type).</summary>
        public Folder Add(string folderName, List<string> flags, Enum folderType)
        {
            string path = ChildPath(ImapUTF7.Encode(folderName));
            var options = new List<string>();
            var useFlags = (flags ?? new List<string>()).Where(f => !string.IsNullOrEmpty(f)).ToList();
            if (useFlags.Count > 0)
            {
                options.Add("USE (" + string.Join(" ", useFlags) + ")");
            }
            if (folderType != null)
            {
                options.Add("TYPE " + folderType);
            }
            string command = "CREATE " + ImapClient.Quote(path) + (options.Count > 0 ? " (" + string.Join(" ", options) + ")" : "");
            if (!Client.Execute(null, out _, command))
            {
                return null;
            }
            var folder = new Folder(Client, path, useFlags, this);
            List.Add(folder);
            return folder;
        }

        internal string ChildPath(string encodedName)
        {
            return string.IsNullOrEmpty(ParentPath) ? encodedName : ParentPath + Client.Behavior.FolderDelimeter + encodedName;
        }

        internal IEnumerable<Folder> Descendants()
        {
            foreach (var folder in List)
            {
                yield return folder;
                foreach (var sub in folder.SubFolders.Descendants())
                {
                    yield return sub;
                }
            }
        }
    }

    /// <summary>The whole folder tree of the logged-in user, read with LIST "" "*".</summary>
    public class CommonFolderCollection : FolderCollection
    {
        internal CommonFolderCollection(ImapClient client) : base(client, string.Empty)
        {
        }

        public Folder Inbox => List.FirstOrDefault(f => f.Path.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) ?? BySpecialUse("\\Inbox");

        public Folder Drafts => BySpecialUse("\\Drafts");

        public Folder Junk => BySpecialUse("\\Junk");

        public Folder Sent => BySpecialUse("\\Sent");

        public Folder Trash => BySpecialUse("\\Trash");

        /// <summary>ZaltaVex document folders (flag \Files), anywhere in the tree.</summary>
        public IEnumerable<Folder> DocumentFolderList => Descendants().Where(f => f.IsDocumentFolder).ToList();

        private Folder BySpecialUse(string flag)
        {
            return Descendants().FirstOrDefault(f => !f.IsDocumentFolder && f.Flags.Any(x => x.Equals(flag, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Builds the tree from the LIST answers (raw path, flags), adding non-selectable parents the server left out.</summary>
        internal void Build(IEnumerable<KeyValuePair<string, List<string>>> listed, char delimiter)
        {
            var byPath = new Dictionary<string, Folder>();
            foreach (var entry in listed)
            {
                if (!byPath.ContainsKey(entry.Key))
                {
                    byPath[entry.Key] = Place(byPath, entry.Key, entry.Value, delimiter);
                }
            }
        }

        private Folder Place(Dictionary<string, Folder> byPath, string path, List<string> flags, char delimiter)
        {
            int cut = path.LastIndexOf(delimiter);
            FolderCollection parent = this;
            if (cut > 0)
            {
                string parentPath = path.Substring(0, cut);
                if (!byPath.TryGetValue(parentPath, out var parentFolder))
                {
                    parentFolder = Place(byPath, parentPath, new List<string> { "\\Noselect" }, delimiter);
                    byPath[parentPath] = parentFolder;
                }
                parent = parentFolder.SubFolders;
            }
            var folder = new Folder(Client, path, flags, parent);
            parent.All.Add(folder);
            return folder;
        }
    }

    public class MessageCollection : ImapObjectCollection<Message>
    {
        private readonly Folder m_folder;

        internal MessageCollection(Folder folder)
        {
            m_folder = folder;
        }

        /// <summary>
        /// Searches the folder (UID SEARCH query) and fetches what mode asks for; known messages are updated,
        /// new ones are added at the end. count &lt; 0 means all found.
        /// </summary>
        public void Download(string query, MessageFetchMode mode, int count)
        {
            var client = m_folder.Client;
            if (!m_folder.Select())
            {
                return;
            }
            var uids = new List<long>();
            client.Execute(r =>
            {
                if (r.Kind == "SEARCH")
                {
                    foreach (var token in r.Line.Split(' ').Skip(2))
                    {
                        if (long.TryParse(token, out long uid))
                        {
                            uids.Add(uid);
                        }
                    }
                }
            }, out _, "UID SEARCH " + (string.IsNullOrEmpty(query) ? "ALL" : query));
            uids.Sort();
            if (count >= 0 && uids.Count > count)
            {
                uids.RemoveRange(count, uids.Count - count);
            }
            for (int i = 0; i < uids.Count; i += 500)
            {
                Fetch(uids.Skip(i).Take(500).ToList(), mode);
            }
        }

        internal void Fetch(List<long> uids, MessageFetchMode mode)
        {
            if (uids.Count == 0)
            {
                return;
            }
            m_folder.Client.Execute(r =>
            {
                if (r.Kind == "FETCH")
                {
                    var attributes = Message.ParseFetch(r);
                    if (attributes.TryGetValue("UID", out object uidValue) && long.TryParse(uidValue as string, out long uid))
                    {
                        var message = List.FirstOrDefault(m => m.UId == uid);
                        if (message == null)
                        {
                            message = new Message(m_folder, uid);
                            List.Add(message);
                        }
                        message.Apply(attributes);
                    }
                }
            }, out _, "UID FETCH " + UidSet(uids) + " " + Message.FetchItems(mode));
        }

        internal static string UidSet(List<long> uids)
        {
            var ranges = new List<string>();
            for (int i = 0; i < uids.Count; i++)
            {
                int j = i;
                while (j + 1 < uids.Count && uids[j + 1] == uids[j] + 1)
                {
                    j++;
                }
                ranges.Add(j == i ? uids[i].ToString() : uids[i] + ":" + uids[j]);
                i = j;
            }
            return string.Join(",", ranges);
        }
    }
}
