// Stand-in for the mailbox storage of the ZaltaVex server and of Kerio Connect: own code written from the callers
// in this repository; not the vendor's code. Mailboxes are plain folders and files in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StandInServer
{
    /// <summary>Which server a store and its IMAP port imitate.</summary>
    public enum Flavour
    {
        ZaltaVex,
        Kerio
    }

    /// <summary>
    /// One server's mailboxes: <c>&lt;root&gt;/&lt;email&gt;/&lt;folder&gt;/.../&lt;uid&gt;.eml</c>, public folders in
    /// <c>&lt;root&gt;/&lt;public root&gt;/&lt;domain&gt;/</c>, accounts in <c>users.txt</c>, the Kerio master password in
    /// <c>master.txt</c>. Callers lock the store object around every access.
    /// </summary>
    public sealed class MailStore
    {
        private static readonly object s_uidLock = new object();
        private static long s_lastUidValidity;

        public MailStore(string root, Flavour flavour)
        {
            Root = root;
            Flavour = flavour;
        }

        public string Root { get; }

        public Flavour Flavour { get; }

        /// <summary>Name of the public folder root on the wire ("Public" or "Public Folders").</summary>
        public string PublicRoot => Flavour == Flavour.ZaltaVex ? "Public" : "Public Folders";

        /// <summary>The Kerio master password (first line of master.txt), or null when there is none.</summary>
        public string MasterPassword
        {
            get
            {
                string file = Path.Combine(Root, "master.txt");
                return File.Exists(file) ? File.ReadAllLines(file).FirstOrDefault()?.Trim() : null;
            }
        }

        /// <summary>Checks a login against users.txt (lines "login password [admin]").</summary>
        public bool CheckPassword(string login, string password, out bool admin)
        {
            admin = false;
            foreach (string[] w in Accounts())
            {
                if (w[0].Equals(login, StringComparison.OrdinalIgnoreCase))
                {
                    admin = w.Length > 2 && w[2].Equals("admin", StringComparison.OrdinalIgnoreCase);
                    return w.Length > 1 && w[1] == password;
                }
            }
            return false;
        }

        /// <summary>A user exists when listed in users.txt or when a mailbox folder exists for the address.</summary>
        public bool UserExists(string email)
        {
            return email.Contains("@") && (Accounts().Any(w => w[0].Equals(email, StringComparison.OrdinalIgnoreCase)) || Directory.Exists(UserDir(email)));
        }

        public string UserDir(string email)
        {
            if (Directory.Exists(Root))
            {
                foreach (string dir in Directory.GetDirectories(Root))
                {
                    if (Path.GetFileName(dir).Equals(email, StringComparison.OrdinalIgnoreCase))
                    {
                        return dir;
                    }
                }
            }
            return Path.Combine(Root, email.ToLowerInvariant());
        }

        public string PublicDir(string user)
        {
            int at = user.IndexOf('@');
            return Path.Combine(Root, PublicRoot, at < 0 ? "" : user.Substring(at + 1).ToLowerInvariant());
        }

        /// <summary>Maps a wire mailbox name (modified UTF-7, "/" delimited) to its folder; null for an invalid name.</summary>
        public MailboxRef Resolve(string user, string wire)
        {
            var segs = new List<string>();
            foreach (string part in wire.TrimEnd('/').Split('/'))
            {
                string name;
                try
                {
                    name = ImapUtf7.Decode(part);
                }
                catch (FormatException)
                {
                    return null;
                }
                if (name.Length == 0 || name.StartsWith("."))
                {
                    return null;
                }
                segs.Add(name);
            }

            var r = new MailboxRef();
            string baseDir;
            int skip = 1;
            if (segs[0] == PublicRoot)
            {
                baseDir = PublicDir(user);
            }
            else if (segs[0].StartsWith("~") && segs[0].Contains("@"))
            {
                r.Owner = segs[0].Substring(1);
                r.Shared = true;
                baseDir = UserDir(r.Owner);
            }
            else
            {
                r.Owner = user;
                baseDir = UserDir(user);
                skip = 0;
                if (segs[0].Equals("INBOX", StringComparison.OrdinalIgnoreCase))
                {
                    segs[0] = "INBOX";
                    r.Inbox = segs.Count == 1;
                }
            }
            r.Dir = Path.Combine(new[] { baseDir }.Concat(segs.Skip(skip)).ToArray());
            r.Virtual = skip == 1 && segs.Count == 1;
            if (r.Shared && !r.Virtual && Directory.Exists(r.Dir))
            {
                r.Denied = !AclGrants(FolderMeta.Load(r.Dir), user);
            }
            return r;
        }

        /// <summary>All folders the user sees: own, the public root with its folders, and folders shared by ACL.</summary>
        public List<ListEntry> List(string user)
        {
            var result = new List<ListEntry>();
            string own = UserDir(user);
            Walk(own, "", (dir, wire, meta, kids) => result.Add(Entry(wire, meta, kids)));

            string pub = PublicDir(user);
            if (Directory.Exists(pub))
            {
                string root = ImapUtf7.Encode(PublicRoot);
                result.Add(new ListEntry(root, new List<string> { @"\Noselect", @"\HasChildren" }));
                Walk(pub, root + "/", (dir, wire, meta, kids) => result.Add(Entry(wire, meta, kids)));
            }

            if (!Directory.Exists(Root))
            {
                return result;
            }
            foreach (string ownerDir in Directory.GetDirectories(Root).OrderBy(d => d, StringComparer.Ordinal))
            {
                string owner = Path.GetFileName(ownerDir);
                if (!owner.Contains("@") || ownerDir == own)
                {
                    continue;
                }
                var added = new HashSet<string>();
                Walk(ownerDir, "~" + ImapUtf7.Encode(owner) + "/", (dir, wire, meta, kids) =>
                {
                    if (!AclGrants(meta, user))
                    {
                        return;
                    }
                    for (int i = wire.IndexOf('/'); i > 0; i = wire.IndexOf('/', i + 1))
                    {
                        if (added.Add(wire.Substring(0, i)))
                        {
                            result.Add(new ListEntry(wire.Substring(0, i), new List<string> { @"\Noselect", @"\HasChildren" }));
                        }
                    }
                    ListEntry entry = Entry(wire, meta, kids);
                    if (Flavour == Flavour.ZaltaVex)
                    {
                        entry.Flags.Add(@"\Shared");
                        entry.Flags.Add(@"\Owner_" + owner);
                    }
                    added.Add(wire);
                    result.Add(entry);
                });
            }
            return result;
        }

        /// <summary>Creates a folder with its type and flags; intermediate folders are created without metadata.</summary>
        public void CreateFolder(string dir, string type, List<string> flags)
        {
            Directory.CreateDirectory(dir);
            FolderMeta meta = FolderMeta.Load(dir);
            lock (s_uidLock)
            {
                s_lastUidValidity = Math.Max(s_lastUidValidity + 1, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                meta.UidValidity = s_lastUidValidity;
            }
            meta.UidNext = 1;
            meta.Type = type ?? "";
            meta.Flags = flags ?? new List<string>();
            meta.Save();
        }

        /// <summary>The vendor flag that a stored folder type implies (e.g. APPOINTMENT or Calendar gives \Event).</summary>
        public string TypeFlag(string type)
        {
            string t = (type ?? "").ToLowerInvariant();
            bool zv = Flavour == Flavour.ZaltaVex;
            if (t.Contains("rss")) return zv ? @"\RSS" : null;
            if (t.Contains("appoint") || t.Contains("calendar") || t.Contains("event")) return zv ? @"\Event" : @"\KerioCalendar";
            if (t.Contains("contact")) return zv ? @"\Contact" : @"\KerioContact";
            if (t.Contains("task") || t.Contains("todo")) return zv ? @"\Task" : @"\KerioTodo";
            if (t.Contains("journal")) return zv ? @"\Journal" : @"\Class(IPF.Journal)";
            if (t.Contains("note")) return zv ? @"\Note" : @"\KerioNote";
            if (t.Contains("file") || t.Contains("document")) return zv ? @"\Files" : null;
            if (t.Contains("sent")) return @"\Sent";
            if (t.Contains("draft")) return @"\Drafts";
            if (t.Contains("trash") || t.Contains("deleted")) return @"\Trash";
            if (t.Contains("junk") || t.Contains("spam")) return @"\Junk";
            return null;
        }

        /// <summary>True when an ACL entry names the user, "authuser@&lt;user's domain&gt;", "authuser" or "anyone".</summary>
        public static bool AclGrants(FolderMeta meta, string user)
        {
            int at = user.IndexOf('@');
            string domainId = "authuser@" + (at < 0 ? "" : user.Substring(at + 1));
            return meta.Acl.Keys.Any(k => k.Equals(user, StringComparison.OrdinalIgnoreCase) || k.Equals(domainId, StringComparison.OrdinalIgnoreCase)
                || k.Equals("authuser", StringComparison.OrdinalIgnoreCase) || k.Equals("anyone", StringComparison.OrdinalIgnoreCase));
        }

        private ListEntry Entry(string wire, FolderMeta meta, bool kids)
        {
            var flags = new List<string>(meta.Flags);
            string typeFlag = TypeFlag(meta.Type);
            if (typeFlag != null && !flags.Contains(typeFlag))
            {
                flags.Add(typeFlag);
            }
            flags.Add(kids ? @"\HasChildren" : @"\HasNoChildren");
            return new ListEntry(wire, flags);
        }

        private static void Walk(string dir, string prefix, Action<string, string, FolderMeta, bool> visit)
        {
            if (!Directory.Exists(dir))
            {
                return;
            }
            foreach (string sub in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(sub);
                if (name.StartsWith("."))
                {
                    continue;
                }
                string wire = prefix + ImapUtf7.Encode(name);
                visit(sub, wire, FolderMeta.Load(sub), Directory.GetDirectories(sub).Any(d => !Path.GetFileName(d).StartsWith(".")));
                Walk(sub, wire + "/", visit);
            }
        }

        private IEnumerable<string[]> Accounts()
        {
            string file = Path.Combine(Root, "users.txt");
            if (!File.Exists(file))
            {
                yield break;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length > 0 && !w[0].StartsWith("#"))
                {
                    yield return w;
                }
            }
        }
    }

    /// <summary>A wire mailbox name resolved to its folder.</summary>
    public sealed class MailboxRef
    {
        public string Dir;
        public string Owner;     // the mailbox owner; null for public folders
        public bool Shared;      // "~owner@domain/..." path of another user's folder
        public bool Virtual;     // the public root or a "~owner@domain" root: listed, never selectable
        public bool Inbox;
        public bool Denied;      // another user's folder without an ACL entry for the caller

        public bool Exists => Directory.Exists(Dir) && !Denied;

        public bool Selectable => Exists && !Virtual && !FolderMeta.Load(Dir).Flags.Contains(@"\Noselect");
    }

    public sealed class ListEntry
    {
        public ListEntry(string path, List<string> flags)
        {
            Path = path;
            Flags = flags;
        }

        public string Path { get; }

        public List<string> Flags { get; }
    }

    /// <summary>
    /// The ".folder" file of a folder: lines "uidvalidity N", "uidnext N", "type NAME", "flags \F1 \F2",
    /// "acl ID RIGHTS", "meta ENTRY VALUE" and "msg UID \FLAG ...". A folder without the file works with defaults.
    /// </summary>
    public sealed class FolderMeta
    {
        public const string FileName = ".folder";

        public long UidValidity = 1;
        public long UidNext = 1;
        public string Type = "";
        public List<string> Flags = new List<string>();
        public Dictionary<string, string> Acl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<long, List<string>> MessageFlags = new Dictionary<long, List<string>>();
        private string m_dir;

        public static FolderMeta Load(string dir)
        {
            var meta = new FolderMeta { m_dir = dir };
            string file = Path.Combine(dir, FileName);
            if (!File.Exists(file))
            {
                return meta;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                string[] kv = line.Split(new[] { ' ' }, 2);
                string value = kv.Length > 1 ? kv[1] : "";
                string[] pair = value.Split(new[] { ' ' }, 2);
                switch (kv[0])
                {
                    case "uidvalidity":
                        long.TryParse(value, out meta.UidValidity);
                        break;
                    case "uidnext":
                        long.TryParse(value, out meta.UidNext);
                        break;
                    case "type":
                        meta.Type = value.Trim();
                        break;
                    case "flags":
                        meta.Flags = Words(value);
                        break;
                    case "acl":
                        meta.Acl[pair[0]] = pair.Length > 1 ? pair[1].Trim() : "";
                        break;
                    case "meta":
                        meta.Metadata[pair[0]] = pair.Length > 1 ? Unescape(pair[1]) : "";
                        break;
                    case "msg":
                        List<string> w = Words(value);
                        if (w.Count > 0 && long.TryParse(w[0], out long uid))
                        {
                            meta.MessageFlags[uid] = w.Skip(1).ToList();
                        }
                        break;
                }
            }
            return meta;
        }

        public void Save()
        {
            var lines = new List<string> { "uidvalidity " + UidValidity, "uidnext " + UidNext, "type " + Type, "flags " + string.Join(" ", Flags) };
            lines.AddRange(Acl.Select(e => "acl " + e.Key + " " + e.Value));
            lines.AddRange(Metadata.Select(e => "meta " + e.Key + " " + Escape(e.Value)));
            lines.AddRange(MessageFlags.Where(e => e.Value.Count > 0).OrderBy(e => e.Key).Select(e => "msg " + e.Key + " " + string.Join(" ", e.Value)));
            Directory.CreateDirectory(m_dir);
            File.WriteAllLines(Path.Combine(m_dir, FileName), lines);
        }

        private static List<string> Words(string s) => s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>A folder opened for its messages: files named &lt;uid&gt;.eml; the file time is the internal date.</summary>
    public sealed class MailFolder
    {
        public MailFolder(string dir)
        {
            Dir = dir;
            Meta = FolderMeta.Load(dir);
            var loose = new List<string>();
            foreach (string file in Directory.GetFiles(dir, "*.eml"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (long.TryParse(name, out long uid) && uid > 0 && uid.ToString() == name)
                {
                    Uids.Add(uid);
                }
                else
                {
                    loose.Add(file);
                }
            }
            Uids.Sort();
            if (Uids.Count > 0 && Meta.UidNext <= Uids[Uids.Count - 1])
            {
                Meta.UidNext = Uids[Uids.Count - 1] + 1;
            }
            if (loose.Count > 0)
            {
                // hand-made messages with other names get the next UIDs
                loose.Sort(StringComparer.Ordinal);
                foreach (string file in loose)
                {
                    long uid = Meta.UidNext++;
                    File.Move(file, MessagePath(uid));
                    Uids.Add(uid);
                }
                Meta.Save();
            }
        }

        public string Dir { get; }

        public FolderMeta Meta { get; }

        public List<long> Uids { get; } = new List<long>();

        public string MessagePath(long uid) => Path.Combine(Dir, uid + ".eml");

        public List<string> FlagsOf(long uid) => Meta.MessageFlags.TryGetValue(uid, out List<string> flags) ? flags : new List<string>();

        public long Append(byte[] data, List<string> flags, DateTime? date)
        {
            long uid = Meta.UidNext++;
            string path = MessagePath(uid);
            File.WriteAllBytes(path, data);
            if (date.HasValue)
            {
                File.SetLastWriteTimeUtc(path, date.Value);
            }
            if (flags != null && flags.Count > 0)
            {
                Meta.MessageFlags[uid] = flags;
            }
            Meta.Save();
            Uids.Add(uid);
            return uid;
        }
    }

    /// <summary>Modified UTF-7 of RFC 3501 for mailbox names.</summary>
    public static class ImapUtf7
    {
        public static string Encode(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length;)
            {
                char c = s[i];
                if (c >= 0x20 && c <= 0x7e)
                {
                    sb.Append(c == '&' ? "&-" : c.ToString());
                    i++;
                    continue;
                }
                int j = i;
                while (j < s.Length && (s[j] < 0x20 || s[j] > 0x7e))
                {
                    j++;
                }
                byte[] b = Encoding.BigEndianUnicode.GetBytes(s.Substring(i, j - i));
                sb.Append('&').Append(Convert.ToBase64String(b).TrimEnd('=').Replace('/', ',')).Append('-');
                i = j;
            }
            return sb.ToString();
        }

        /// <summary>
        /// This decoder accepts more than RFC 3501 allows in modified UTF-7 names. It takes base64
        /// runs that encode printable US-ASCII, and it passes through raw characters outside
        /// 0x20–0x7e unchanged, where the standard requires those characters to appear as
        /// themselves or only inside a base64 run. It throws FormatException only when a '&amp;'
        /// has no closing '-' or when Convert.FromBase64String cannot read the run.
        /// </summary>
        public static string Decode(string s)
        {
            var sb = new StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                int amp = s.IndexOf('&', i);
                if (amp < 0)
                {
                    sb.Append(s, i, s.Length - i);
                    break;
                }
                int dash = s.IndexOf('-', amp + 1);
                if (dash < 0)
                {
                    throw new FormatException("Unterminated modified UTF-7 in " + s);
                }
                sb.Append(s, i, amp - i);
                if (dash == amp + 1)
                {
                    sb.Append('&');
                }
                else
                {
                    string b64 = s.Substring(amp + 1, dash - amp - 1).Replace(',', '/');
                    b64 = b64.PadRight((b64.Length + 3) / 4 * 4, '=');
                    sb.Append(Encoding.BigEndianUnicode.GetString(Convert.FromBase64String(b64)));
                }
                i = dash + 1;
            }
            return sb.ToString();
        }
    }
}
