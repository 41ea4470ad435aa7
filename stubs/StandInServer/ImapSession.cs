// Stand-in for the IMAP service of the ZaltaVex server and of Kerio Connect: own code written from the callers in this
// repository (ImapLib, GetAcl, IwImapClient, ImapService and the ImapX surface they use); not the vendor's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace StandInServer
{
    /// <summary>One IMAP connection, answering in the flavour of its store.</summary>
    internal sealed class ImapSession
    {
        private static readonly Regex s_literal = new Regex(@"\G\{(\d+)(\+?)\}$");
        private static readonly Regex s_date = new Regex(@"^(\d{1,2}-[A-Za-z]{3}-\d{4} \d{2}:\d{2}:\d{2}) ([+-])(\d{2})(\d{2})$");
        private static readonly Encoding s_latin1 = Encoding.GetEncoding(28591);
        private const string SystemFlags = @"\Answered \Flagged \Deleted \Seen \Draft";

        private readonly MailStore m_store;
        private readonly Stream m_stream;
        private readonly WireReader m_reader;
        private readonly Action<string> m_log;
        private string m_user;
        private bool m_master;
        private MailboxRef m_selected;
        private bool m_readOnly;
        private string m_line;
        private int m_lp;
        private StringBuilder m_raw;

        public ImapSession(MailStore store, Stream stream, Action<string> log)
        {
            m_store = store;
            m_stream = stream;
            m_reader = new WireReader(stream);
            m_log = log;
        }

        private bool IsZaltaVex => m_store.Flavour == Flavour.ZaltaVex;

        private string Capabilities => IsZaltaVex
            ? "IMAP4rev1 AUTH=PLAIN SASL-IR UIDPLUS ACL METADATA X-ZALTAVEX-SERVER"
            : "IMAP4rev1 UIDPLUS ACL METADATA X-KERIO X-MASTERAUTH";

        public void Run()
        {
            Send("* OK [CAPABILITY " + Capabilities + "] StandInServer " + m_store.Flavour + " IMAP ready");
            while ((m_line = m_reader.ReadLine()) != null)
            {
                m_lp = 0;
                m_raw = new StringBuilder(m_line);
                List<Tok> t = ParseList(false);
                m_log?.Invoke(m_store.Flavour + " C: " + (m_raw.Length > 300 ? m_raw.ToString(0, 300) + "..." : m_raw.ToString()));
                if (t.Count < 2 || t[0].S == null || t[1].S == null)
                {
                    Send((t.Count > 0 ? t[0].Text : "*") + " BAD Missing command");
                    continue;
                }
                string cmd = t[1].S.ToUpperInvariant();
                string result;
                try
                {
                    result = Execute(cmd, t.GetRange(2, t.Count - 2));
                }
                catch (ImapException e)
                {
                    result = e.Message;
                }
                catch (Exception e) when (!(e is IOException))
                {
                    result = (e is FormatException || e is ArgumentException || e is OverflowException ? "BAD " : "NO ") + e.Message.Replace("\r", " ").Replace("\n", " ");
                }
                m_log?.Invoke(m_store.Flavour + " S: " + t[0].S + " " + result);
                Send(t[0].S + " " + result);
                if (cmd == "LOGOUT")
                {
                    return;
                }
            }
        }

        private string Execute(string cmd, List<Tok> a)
        {
            switch (cmd)
            {
                case "CAPABILITY":
                    Send("* CAPABILITY " + Capabilities);
                    return Ok(cmd);
                case "NOOP":
                    return Ok(cmd);
                case "LOGOUT":
                    Send("* BYE StandInServer logging out");
                    return Ok(cmd);
                case "AUTHENTICATE" when IsZaltaVex:
                    return Authenticate(a);
                case "X-ZALTAVEX-SERVER" when IsZaltaVex:
                    Need(a, 1);
                    if (!a[0].Is("iwconnector"))
                    {
                        return "BAD Unknown X-ZALTAVEX-SERVER request";
                    }
                    RequireUser();
                    return Ok(cmd);
                case "X-MASTERAUTH" when !IsZaltaVex:
                    return MasterAuth();
                case "X-SETUSER" when !IsZaltaVex:
                    Need(a, 1);
                    if (!m_master)
                    {
                        return "NO X-MASTERAUTH first";
                    }
                    if (!m_store.UserExists(a[0].Text))
                    {
                        return "NO No such user";
                    }
                    Login(a[0].Text);
                    return Ok(cmd);
            }

            RequireUser();
            lock (m_store)
            {
                switch (cmd)
                {
                    case "LIST":
                    case "LSUB":
                        // LSUB answers with the same folders as LIST because no subscriptions are
                        // kept. An IMAP server lists only the subscribed mailboxes for LSUB.
                        return List(cmd, a);
                    case "SELECT":
                    case "EXAMINE":
                        return Select(cmd, a);
                    case "CLOSE":
                    case "UNSELECT":
                        // CLOSE only drops the selection, exactly as UNSELECT does. In IMAP, CLOSE
                        // on a mailbox selected read-write also removes the messages flagged
                        // \Deleted, which never happens here. Both answer OK even when nothing is
                        // selected, where an IMAP server answers BAD.
                        m_selected = null;
                        return Ok(cmd);
                    case "CREATE":
                        return Create(a);
                    case "DELETE":
                        return Delete(a);
                    case "RENAME":
                        return Rename(a);
                    case "APPEND":
                        return Append(a);
                    case "GETACL":
                        return GetAcl(a);
                    case "SETMETADATA":
                        return SetMetadata(a);
                    case "X-GETSCRIPT":
                        string file = Path.Combine(m_store.UserDir(m_user), ".script");
                        byte[] script = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                        SendLiteral("* X-GETSCRIPT", script, "");
                        return Ok(cmd);
                    case "FETCH":
                        return Fetch(a, false);
                    case "SEARCH":
                        return Search(a, false);
                    // UID takes only FETCH and SEARCH here. UID STORE and UID COPY, which IMAP
                    // defines, get BAD.
                    case "UID":
                        Need(a, 1);
                        if (a[0].Is("FETCH"))
                        {
                            return Fetch(a.GetRange(1, a.Count - 1), true);
                        }
                        if (a[0].Is("SEARCH"))
                        {
                            return Search(a.GetRange(1, a.Count - 1), true);
                        }
                        return "BAD Unsupported UID command";
                }
            }
            // STORE, COPY, EXPUNGE, STATUS, SUBSCRIBE and every other command not matched above
            // end here with BAD. A message's flags therefore change only through the \Seen that
            // FETCH adds.
            return "BAD Unknown command " + cmd;
        }

        private string Authenticate(List<Tok> a)
        {
            Need(a, 1);
            if (!a[0].Is("PLAIN"))
            {
                return "NO Unsupported authentication mechanism";
            }
            string response = a.Count > 1 ? a[1].Text : null;
            if (response == null)
            {
                Send("+ ");
                response = m_reader.ReadLine() ?? "*";
            }
            if (response.Trim() == "*")
            {
                return "BAD Authentication cancelled";
            }
            string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(response.Trim())).Split('\0');
            if (parts.Length != 3 || !m_store.CheckPassword(parts[1], parts[2], out bool admin))
            {
                return "NO [AUTHENTICATIONFAILED] Authentication failed";
            }
            string user = parts[0].Length == 0 ? parts[1] : parts[0];
            if (!user.Equals(parts[1], StringComparison.OrdinalIgnoreCase) && (!admin || !m_store.UserExists(user)))
            {
                return "NO [AUTHORIZATIONFAILED] Not allowed to act as " + user;
            }
            Login(user);
            return Ok("AUTHENTICATE");
        }

        private string MasterAuth()
        {
            string master = m_store.MasterPassword;
            string challenge = "<" + Guid.NewGuid().ToString("N") + "@standin>";
            Send("+ " + challenge);
            string answer = (m_reader.ReadLine() ?? "").Trim();
            if (string.IsNullOrEmpty(master))
            {
                return "NO Master authentication is not enabled";
            }
            byte[] hash;
            using (var md5 = MD5.Create())
            {
                hash = md5.ComputeHash(Encoding.ASCII.GetBytes(challenge + master));
            }
            if (!answer.Equals(BitConverter.ToString(hash).Replace("-", ""), StringComparison.OrdinalIgnoreCase))
            {
                return "NO X-MASTERAUTH failed";
            }
            m_master = true;
            return Ok("X-MASTERAUTH");
        }

        private void Login(string user)
        {
            m_user = user;
            m_selected = null;
            lock (m_store)
            {
                Directory.CreateDirectory(Path.Combine(m_store.UserDir(user), "INBOX"));
            }
        }

        private string List(string cmd, List<Tok> a)
        {
            Need(a, 2);
            if (a[1].Text == "")
            {
                Send("* " + cmd + @" (\Noselect) ""/"" """"");
                return Ok(cmd);
            }
            var pattern = new Regex("^" + Regex.Escape(a[0].Text + a[1].Text).Replace(@"\*", ".*").Replace("%", "[^/]*") + "$", RegexOptions.IgnoreCase);
            foreach (ListEntry entry in m_store.List(m_user))
            {
                if (pattern.IsMatch(entry.Path))
                {
                    Send("* " + cmd + " (" + string.Join(" ", entry.Flags) + ") \"/\" " + Quote(entry.Path));
                }
            }
            return Ok(cmd);
        }

        private string Select(string cmd, List<Tok> a)
        {
            Need(a, 1);
            m_selected = null;
            MailboxRef r = Get(a[0]);
            if (!r.Selectable)
            {
                return "NO Mailbox does not exist or is not selectable";
            }
            var folder = new MailFolder(r.Dir);
            m_selected = r;
            m_readOnly = cmd == "EXAMINE";
            Send("* FLAGS (" + SystemFlags + ")");
            Send("* " + folder.Uids.Count + " EXISTS");
            // RECENT is always 0, and APPEND drops \Recent from the flags it is given. No message
            // here ever carries the \Recent flag that IMAP servers set on new mail.
            Send("* 0 RECENT");
            Send("* OK [UIDVALIDITY " + folder.Meta.UidValidity + "] UIDs valid");
            Send("* OK [UIDNEXT " + folder.Meta.UidNext + "] Predicted next UID");
            Send("* OK [PERMANENTFLAGS (" + SystemFlags + @" \*)] Flags permitted");
            return "OK [" + (m_readOnly ? "READ-ONLY" : "READ-WRITE") + "] " + cmd + " completed";
        }

        private string Create(List<Tok> a)
        {
            Need(a, 1);
            MailboxRef r = Get(a[0]);
            if (r.Shared || r.Virtual)
            {
                return "NO Cannot create a folder here";
            }
            if (r.Exists)
            {
                return "NO [ALREADYEXISTS] Mailbox already exists";
            }
            string type = "";
            var flags = new List<string>();
            List<Tok> options = a.Count > 1 ? a[1].L : null;
            for (int i = 0; options != null && i + 1 < options.Count; i += 2)
            {
                if (options[i].Is("USE") && options[i + 1].L != null)
                {
                    flags = options[i + 1].L.Select(x => x.Text).ToList();
                }
                else if (options[i].Is("TYPE"))
                {
                    type = options[i + 1].Text;
                }
            }
            m_store.CreateFolder(r.Dir, type, flags);
            return Ok("CREATE");
        }

        private string Delete(List<Tok> a)
        {
            Need(a, 1);
            MailboxRef r = Get(a[0]);
            if (!r.Exists || r.Virtual)
            {
                return "NO [NONEXISTENT] Mailbox does not exist";
            }
            if (r.Inbox)
            {
                return "NO Cannot delete INBOX";
            }
            Directory.Delete(r.Dir, true);
            if (m_selected != null && m_selected.Dir == r.Dir)
            {
                m_selected = null;
            }
            return Ok("DELETE");
        }

        private string Rename(List<Tok> a)
        {
            Need(a, 2);
            MailboxRef from = Get(a[0]), to = Get(a[1]);
            if (!from.Exists || from.Virtual || from.Inbox)
            {
                return "NO Cannot rename this mailbox";
            }
            if (to.Exists || to.Virtual || to.Shared)
            {
                return "NO [ALREADYEXISTS] Target mailbox exists or is not allowed";
            }
            Directory.CreateDirectory(Path.GetDirectoryName(to.Dir));
            Directory.Move(from.Dir, to.Dir);
            // RENAME drops the selection even when a different mailbox was selected. IMAP servers
            // keep the selected mailbox, so a client of this stub must SELECT again before FETCH
            // or SEARCH.
            m_selected = null;
            return Ok("RENAME");
        }

        private string Append(List<Tok> a)
        {
            Need(a, 2);
            MailboxRef r = Get(a[0]);
            int i = 1;
            var flags = new List<string>();
            DateTime? date = null;
            if (a[i].L != null)
            {
                flags = a[i++].L.Select(x => x.Text).Where(f => !f.Equals(@"\Recent", StringComparison.OrdinalIgnoreCase)).ToList();
            }
            if (i < a.Count && a[i].Data == null)
            {
                date = ParseDate(a[i++].Text);
            }
            if (i >= a.Count || a[i].Data == null)
            {
                return "BAD Message literal missing";
            }
            if (!r.Exists)
            {
                return "NO [TRYCREATE] Mailbox does not exist";
            }
            if (!r.Selectable)
            {
                return "NO Mailbox is not selectable";
            }
            // test hook: a file .refuse-append in the flavour's root refuses the next APPEND once (an item that fails)
            string refuse = Path.Combine(m_store.Root, ".refuse-append");
            if (File.Exists(refuse))
            {
                File.Delete(refuse);
                return "NO APPEND refused";
            }
            var folder = new MailFolder(r.Dir);
            long uid = folder.Append(a[i].Data, flags, date);
            return "OK [APPENDUID " + folder.Meta.UidValidity + " " + uid + "] APPEND completed";
        }

        private string GetAcl(List<Tok> a)
        {
            Need(a, 1);
            MailboxRef r = Get(a[0]);
            if (!r.Exists || r.Virtual)
            {
                return "NO [NONEXISTENT] Mailbox does not exist";
            }
            var line = new StringBuilder("* ACL " + Quote(a[0].Text));
            if (r.Owner != null)
            {
                line.Append(' ').Append(r.Owner).Append(" lrswipkxtecda");
            }
            foreach (var entry in FolderMeta.Load(r.Dir).Acl)
            {
                if (!entry.Key.Equals(r.Owner, StringComparison.OrdinalIgnoreCase))
                {
                    line.Append(' ').Append(entry.Key).Append(' ').Append(entry.Value);
                }
            }
            Send(line.ToString());
            return Ok("GETACL");
        }

        private string SetMetadata(List<Tok> a)
        {
            Need(a, 2);
            FolderMeta meta;
            if (a[0].Text == "")
            {
                meta = FolderMeta.Load(m_store.UserDir(m_user));
            }
            else
            {
                MailboxRef r = Get(a[0]);
                if (!r.Exists)
                {
                    return "NO [NONEXISTENT] Mailbox does not exist";
                }
                meta = FolderMeta.Load(r.Dir);
            }
            List<Tok> list = a[1].L ?? new List<Tok> { a[1] };
            bool pairs = list.Count % 2 == 0;
            for (int i = 1; i < list.Count; i += 2)
            {
                pairs &= list[i].Quoted || list[i].Data != null || list[i].Is("NIL");
            }
            if (pairs)
            {
                for (int i = 0; i < list.Count; i += 2)
                {
                    if (list[i + 1].Is("NIL"))
                    {
                        meta.Metadata.Remove(list[i].Text);
                    }
                    else
                    {
                        meta.Metadata[list[i].Text] = list[i + 1].Text;
                    }
                }
            }
            else
            {
                // the project sends one entry with an unquoted value: the value is the rest up to the closing parenthesis
                string raw = m_raw.ToString(), entry = list[0].Text;
                int start = raw.IndexOf(entry, raw.IndexOf('('), StringComparison.Ordinal) + entry.Length;
                int end = raw.LastIndexOf(')');
                meta.Metadata[entry] = end > start ? raw.Substring(start, end - start).Trim() : "";
            }
            meta.Save();
            return Ok("SETMETADATA");
        }

        private string Fetch(List<Tok> a, bool byUid)
        {
            Need(a, 2);
            RequireSelected();
            var items = new List<string>();
            foreach (Tok t in a.Skip(1))
            {
                items.AddRange(t.L != null ? t.L.Select(x => x.Text) : new[] { t.Text });
            }
            // FAST is the only fetch macro that is expanded. ALL and FULL, like ENVELOPE,
            // BODYSTRUCTURE and bare BODY, reach the throw at the end of the item loop and get
            // BAD, where IMAP servers return them.
            if (items.Remove("FAST") || items.Remove("fast"))
            {
                items.AddRange(new[] { "FLAGS", "INTERNALDATE", "RFC822.SIZE" });
            }
            if (byUid && !items.Any(x => x.Equals("UID", StringComparison.OrdinalIgnoreCase)))
            {
                items.Insert(0, "UID");
            }
            bool marksSeen = !m_readOnly && items.Any(x =>
            {
                string u = x.ToUpperInvariant();
                return u == "RFC822" || u == "RFC822.TEXT" || u.StartsWith("BODY[");
            });

            var folder = new MailFolder(m_selected.Dir);
            foreach (var pick in Pick(folder, a[0].Text, byUid))
            {
                long uid = pick.Value;
                string path = folder.MessagePath(uid);
                List<string> flags = folder.FlagsOf(uid);
                var these = items;
                if (marksSeen && !flags.Contains(@"\Seen"))
                {
                    flags.Add(@"\Seen");
                    folder.Meta.MessageFlags[uid] = flags;
                    folder.Meta.Save();
                    if (!items.Any(x => x.Equals("FLAGS", StringComparison.OrdinalIgnoreCase)))
                    {
                        these = items.Concat(new[] { "FLAGS" }).ToList();
                    }
                }
                var output = new MemoryStream();
                Write(output, "* " + pick.Key + " FETCH (");
                byte[] message = null;
                for (int i = 0; i < these.Count; i++)
                {
                    string item = these[i], u = item.ToUpperInvariant();
                    Write(output, i > 0 ? " " : "");
                    if (u == "UID")
                    {
                        Write(output, "UID " + uid);
                    }
                    else if (u == "FLAGS")
                    {
                        Write(output, "FLAGS (" + string.Join(" ", flags) + ")");
                    }
                    else if (u == "INTERNALDATE")
                    {
                        Write(output, "INTERNALDATE \"" + File.GetLastWriteTimeUtc(path).ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " +0000\"");
                    }
                    else if (u == "RFC822.SIZE")
                    {
                        Write(output, "RFC822.SIZE " + new FileInfo(path).Length);
                    }
                    else if (u.StartsWith("RFC822") || u.StartsWith("BODY[") || u.StartsWith("BODY.PEEK["))
                    {
                        message = message ?? File.ReadAllBytes(path);
                        byte[] part = Section(message, item, out string name);
                        Write(output, name + " {" + part.Length + "}\r\n");
                        output.Write(part, 0, part.Length);
                    }
                    else
                    {
                        throw new ImapException("BAD Unsupported fetch item " + item);
                    }
                }
                Write(output, ")\r\n");
                output.WriteTo(m_stream);
            }
            return Ok(byUid ? "UID FETCH" : "FETCH");
        }

        private string Search(List<Tok> a, bool byUid)
        {
            RequireSelected();
            var folder = new MailFolder(m_selected.Dir);
            var found = Pick(folder, "1:*", false);
            long maxUid = folder.Uids.Count > 0 ? folder.Uids[folder.Uids.Count - 1] : 0;
            // Only ALL, UID with a set, and a bare sequence set are searched. Keys such as SEEN,
            // SINCE, HEADER or TEXT get BAD instead of being matched as IMAP servers do. CHARSET
            // and its argument are skipped unread.
            for (int i = a.Count > 1 && a[0].Is("CHARSET") ? 2 : 0; i < a.Count; i++)
            {
                if (a[i].Is("ALL"))
                {
                    continue;
                }
                if (a[i].Is("UID") && i + 1 < a.Count)
                {
                    string set = a[++i].Text;
                    found = found.Where(p => InSet(set, p.Value, maxUid)).ToList();
                }
                else if (a[i].S != null && Regex.IsMatch(a[i].S, @"^[\d:*,]+$"))
                {
                    string set = a[i].S;
                    found = found.Where(p => InSet(set, p.Key, folder.Uids.Count)).ToList();
                }
                else
                {
                    return "BAD Unsupported search key " + a[i].Text;
                }
            }
            Send("* SEARCH" + string.Concat(found.Select(p => " " + (byUid ? p.Value : p.Key))));
            return Ok(byUid ? "UID SEARCH" : "SEARCH");
        }

        /// <summary>The (sequence number, UID) pairs in a sequence or UID set.</summary>
        private static List<KeyValuePair<long, long>> Pick(MailFolder folder, string set, bool byUid)
        {
            var result = new List<KeyValuePair<long, long>>();
            long max = byUid ? (folder.Uids.Count > 0 ? folder.Uids[folder.Uids.Count - 1] : 0) : folder.Uids.Count;
            for (int i = 0; i < folder.Uids.Count; i++)
            {
                if (InSet(set, byUid ? folder.Uids[i] : i + 1, max))
                {
                    result.Add(new KeyValuePair<long, long>(i + 1, folder.Uids[i]));
                }
            }
            return result;
        }

        private static bool InSet(string set, long n, long max)
        {
            foreach (string range in set.Split(','))
            {
                string[] ends = range.Split(':');
                long lo = ends[0] == "*" ? max : long.Parse(ends[0]);
                long hi = ends.Length < 2 ? lo : ends[1] == "*" ? max : long.Parse(ends[1]);
                if (n >= Math.Min(lo, hi) && n <= Math.Max(lo, hi))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>RFC822, RFC822.HEADER/TEXT and BODY[...] / BODY.PEEK[...] with "", HEADER, TEXT, HEADER.FIELDS[.NOT] and &lt;partial&gt;.</summary>
        private static byte[] Section(byte[] message, string item, out string name)
        {
            string u = item.ToUpperInvariant();
            int headerLength = HeaderLength(message);
            if (u == "RFC822" || u == "RFC822.HEADER" || u == "RFC822.TEXT")
            {
                name = u;
                return u == "RFC822" ? message : u == "RFC822.HEADER" ? Slice(message, 0, headerLength) : Slice(message, headerLength, message.Length - headerLength);
            }
            int open = item.IndexOf('['), close = item.LastIndexOf(']');
            if (open < 0 || close < open)
            {
                throw new ImapException("BAD Invalid fetch item " + item);
            }
            string section = item.Substring(open + 1, close - open - 1), partial = item.Substring(close + 1), s = section.ToUpperInvariant();
            byte[] data;
            if (s == "")
            {
                data = message;
            }
            else if (s == "HEADER")
            {
                data = Slice(message, 0, headerLength);
            }
            else if (s == "TEXT")
            {
                data = Slice(message, headerLength, message.Length - headerLength);
            }
            else if (s.StartsWith("HEADER.FIELDS"))
            {
                data = HeaderFields(Slice(message, 0, headerLength), section, s.StartsWith("HEADER.FIELDS.NOT"));
            }
            else
            {
                // Numbered MIME parts such as BODY[1] or BODY[1.MIME] get BAD here, where IMAP
                // servers return that body part.
                throw new ImapException("BAD Unsupported section " + section);
            }
            name = "BODY[" + section + "]";
            if (partial.StartsWith("<"))
            {
                string[] p = partial.Trim('<', '>').Split('.');
                int start = (int)Math.Min(long.Parse(p[0]), data.Length);
                int count = (int)Math.Min(p.Length > 1 ? long.Parse(p[1]) : long.MaxValue, data.Length - start);
                data = Slice(data, start, count);
                name += "<" + p[0] + ">";
            }
            return data;
        }

        private static int HeaderLength(byte[] m)
        {
            for (int i = 0; i < m.Length; i++)
            {
                if (m[i] != '\n')
                {
                    continue;
                }
                if (i + 1 < m.Length && m[i + 1] == '\n')
                {
                    return i + 2;
                }
                if (i + 2 < m.Length && m[i + 1] == '\r' && m[i + 2] == '\n')
                {
                    return i + 3;
                }
            }
            return m.Length;
        }

        private static byte[] HeaderFields(byte[] header, string section, bool not)
        {
            int open = section.IndexOf('(');
            var names = new HashSet<string>(section.Substring(open + 1).TrimEnd(')').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            var result = new StringBuilder();
            bool keep = false;
            foreach (string raw in s_latin1.GetString(header).Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0)
                {
                    continue;
                }
                if (line[0] != ' ' && line[0] != '\t')
                {
                    int colon = line.IndexOf(':');
                    keep = colon > 0 && names.Contains(line.Substring(0, colon).Trim()) != not;
                }
                if (keep)
                {
                    result.Append(line).Append("\r\n");
                }
            }
            return s_latin1.GetBytes(result.Append("\r\n").ToString());
        }

        private static byte[] Slice(byte[] data, int start, int count)
        {
            var result = new byte[count];
            Buffer.BlockCopy(data, start, result, 0, count);
            return result;
        }

        private static DateTime ParseDate(string text)
        {
            Match m = s_date.Match(text.Trim());
            if (!m.Success)
            {
                throw new ImapException("BAD Invalid date " + text);
            }
            DateTime local = DateTime.ParseExact(m.Groups[1].Value, "d-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            var offset = new TimeSpan(int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value), 0);
            return DateTime.SpecifyKind(m.Groups[2].Value == "+" ? local - offset : local + offset, DateTimeKind.Utc);
        }

        private MailboxRef Get(Tok name)
        {
            return m_store.Resolve(m_user, name.Text ?? "") ?? throw new ImapException("NO Invalid mailbox name");
        }

        private void RequireUser()
        {
            if (m_user == null)
            {
                throw new ImapException(m_master ? "NO X-SETUSER first" : "NO Not authenticated");
            }
        }

        private void RequireSelected()
        {
            if (m_selected == null)
            {
                throw new ImapException("BAD No mailbox selected");
            }
        }

        private static void Need(List<Tok> a, int count)
        {
            if (a.Count < count)
            {
                throw new ImapException("BAD Missing arguments");
            }
        }

        private static string Ok(string cmd) => "OK " + cmd + " completed";

        private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private void Send(string line)
        {
            byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
            m_stream.Write(data, 0, data.Length);
        }

        private void SendLiteral(string prefix, byte[] data, string suffix)
        {
            var output = new MemoryStream();
            Write(output, prefix + " {" + data.Length + "}\r\n");
            output.Write(data, 0, data.Length);
            Write(output, suffix + "\r\n");
            output.WriteTo(m_stream);
        }

        private static void Write(Stream stream, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>Parses the rest of the command: atoms (with [...] kept whole), quoted strings, literals, lists.</summary>
        private List<Tok> ParseList(bool nested)
        {
            var list = new List<Tok>();
            while (true)
            {
                while (m_lp < m_line.Length && m_line[m_lp] == ' ')
                {
                    m_lp++;
                }
                if (m_lp >= m_line.Length)
                {
                    return list;
                }
                char c = m_line[m_lp];
                Match literal;
                if (c == ')')
                {
                    m_lp++;
                    if (nested)
                    {
                        return list;
                    }
                }
                else if (c == '(')
                {
                    m_lp++;
                    list.Add(new Tok { L = ParseList(true) });
                }
                else if (c == '"')
                {
                    var sb = new StringBuilder();
                    for (m_lp++; m_lp < m_line.Length && m_line[m_lp] != '"'; m_lp++)
                    {
                        if (m_line[m_lp] == '\\' && m_lp + 1 < m_line.Length)
                        {
                            m_lp++;
                        }
                        sb.Append(m_line[m_lp]);
                    }
                    m_lp++;
                    list.Add(new Tok { S = sb.ToString(), Quoted = true });
                }
                else if (c == '{' && (literal = s_literal.Match(m_line, m_lp)).Success)
                {
                    if (literal.Groups[2].Value.Length == 0)
                    {
                        Send("+ go ahead");
                    }
                    list.Add(new Tok { Data = m_reader.ReadBytes(int.Parse(literal.Groups[1].Value)) });
                    m_line = m_reader.ReadLine() ?? "";
                    m_lp = 0;
                    m_raw.Append(' ').Append(m_line);
                }
                else
                {
                    int start = m_lp, depth = 0;
                    for (; m_lp < m_line.Length; m_lp++)
                    {
                        char ch = m_line[m_lp];
                        if (ch == '[')
                        {
                            depth++;
                        }
                        else if (ch == ']')
                        {
                            depth--;
                        }
                        else if (depth <= 0 && (ch == ' ' || ch == '(' || ch == ')'))
                        {
                            break;
                        }
                    }
                    list.Add(new Tok { S = m_line.Substring(start, m_lp - start) });
                }
            }
        }

        private sealed class Tok
        {
            public string S;
            public byte[] Data;
            public List<Tok> L;
            public bool Quoted;

            public string Text => S ?? (Data != null ? Encoding.UTF8.GetString(Data) : null);

            public bool Is(string word) => S != null && !Quoted && S.Equals(word, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class ImapException : Exception
        {
            public ImapException(string response)
                : base(response)
            {
            }
        }
    }
}
