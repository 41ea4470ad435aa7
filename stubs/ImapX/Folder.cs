// Stand-in for ImapX.Folder of the ImapX fork: own code written from the callers in this repository; not the vendor's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ImapX.Collections;
using ImapX.EncodingHelpers;
using Zaltavex.ZaltavexUtils.Log;

namespace ImapX
{
    public class Folder
    {
        private static readonly Regex s_uidNext = new Regex(@"\[UIDNEXT (\d+)\]", RegexOptions.IgnoreCase);
        private static readonly Regex s_appendUid = new Regex(@"\[APPENDUID (\d+) (\d+)\]", RegexOptions.IgnoreCase);
        private FolderCollection m_parent;
        private bool m_examined;
        private long m_uidNext;

        internal Folder(ImapClient client, string path, IEnumerable<string> flags, FolderCollection parent)
        {
            Client = client;
            Path = path;
            m_parent = parent;
            Flags = new FolderFlagCollection(flags);
            SubFolders = new FolderCollection(client, path);
            Messages = new MessageCollection(this);
        }

        internal ImapClient Client { get; }

        internal long ExistsValue { get; set; }

        internal bool IsDocumentFolder => Flags.Has("\\Files");

        /// <summary>Raw IMAP path (modified UTF-7, server delimiter).</summary>
        public string Path { get; private set; }

        /// <summary>Decoded last part of the path; setting it renames the folder on the server (RENAME).</summary>
        public string Name
        {
            get
            {
                int cut = Path.LastIndexOf(Client.Behavior.FolderDelimeter);
                return ImapUTF7.Decode(cut < 0 ? Path : Path.Substring(cut + 1));
            }
            set
            {
                string newPath = m_parent.ChildPath(ImapUTF7.Encode(value));
                if (newPath == Path)
                {
                    return;
                }
                if (!Client.Execute(null, out string status, "RENAME " + ImapClient.Quote(Path) + " " + ImapClient.Quote(newPath)))
                {
                    throw new InvalidOperationException($"RENAME {Path} to {newPath} failed: {status}");
                }
                if (Client.SelectedFolder == this)
                {
                    Client.SelectedFolder = null;
                }
                MoveTo(newPath);
            }
        }

        public bool Selectable => !Flags.Any(f => f.Equals("\\Noselect", StringComparison.OrdinalIgnoreCase) || f.Equals("\\NonExistent", StringComparison.OrdinalIgnoreCase));

        public FolderFlagCollection Flags { get; }

        public FolderCollection SubFolders { get; }

        /// <summary>Message count, from EXAMINE (SELECT when ExamineFolders is off) on first use.</summary>
        public long Exists
        {
            get
            {
                EnsureStatus();
                return ExistsValue;
            }
        }

        public long UidNext
        {
            get
            {
                EnsureStatus();
                return m_uidNext;
            }
        }

        public MessageCollection Messages { get; }

        /// <summary>Deletes the folder on the server (DELETE).</summary>
        public bool Remove()
        {
            if (!Client.Execute(null, out _, "DELETE " + ImapClient.Quote(Path)))
            {
                return false;
            }
            if (Client.SelectedFolder == this)
            {
                Client.SelectedFolder = null;
            }
            m_parent.All.Remove(this);
            return true;
        }

        /// <summary>APPEND with flags and internal date; uid is the UID the server gives in APPENDUID (empty without it).</summary>
        public bool AppendMessage(byte[] content, out string uid, out string error, List<string> flags, DateTime date)
        {
            uid = string.Empty;
            error = null;
            var useFlags = (flags ?? new List<string>()).Where(f => !string.IsNullOrEmpty(f) && !f.Equals("\\Recent", StringComparison.OrdinalIgnoreCase));
            string command = "APPEND " + ImapClient.Quote(Path) + " (" + string.Join(" ", useFlags) + ") ";
            if (date != default(DateTime))
            {
                var utc = date.Kind == DateTimeKind.Utc ? date : date.ToUniversalTime();
                command += ImapClient.Quote(utc.ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " +0000") + " ";
            }
            if (!Client.Execute(null, out string status, command, content ?? new byte[0]))
            {
                error = status;
                return false;
            }
            var match = s_appendUid.Match(status);
            if (match.Success)
            {
                uid = match.Groups[2].Value;
            }
            return true;
        }

        /// <summary>Makes this the selected folder (EXAMINE or SELECT) unless it already is.</summary>
        internal bool Select()
        {
            if (Client.SelectedFolder == this)
            {
                return true;
            }
            if (!Selectable)
            {
                return false;
            }
            long exists = 0;
            long uidNext = 0;
            Client.SelectedFolder = null;
            bool ok = Client.Execute(r =>
            {
                if (r.Kind == "EXISTS")
                {
                    exists = r.Number;
                }
                var match = s_uidNext.Match(r.Line);
                if (match.Success)
                {
                    uidNext = long.Parse(match.Groups[1].Value);
                }
            }, out string status, (Client.Behavior.ExamineFolders ? "EXAMINE " : "SELECT ") + ImapClient.Quote(Path));
            if (!ok)
            {
                Client.Log(LogLevel.Error, $"Cannot open folder {Path}: {status}");
                return false;
            }
            ExistsValue = exists;
            m_uidNext = uidNext;
            m_examined = true;
            Client.SelectedFolder = this;
            return true;
        }

        private void EnsureStatus()
        {
            if (!m_examined && Selectable)
            {
                Select();
            }
        }

        private void MoveTo(string newPath)
        {
            Path = newPath;
            SubFolders.ParentPath = newPath;
            foreach (var sub in SubFolders.All)
            {
                sub.MoveTo(SubFolders.ChildPath(sub.Path.Substring(sub.Path.LastIndexOf(Client.Behavior.FolderDelimeter) + 1)));
            }
        }
    }
}
