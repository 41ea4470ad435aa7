// Stand-in for the ZaltaVex server's /rpc/ object interface (groupware, API, domain and account objects): own code
// written from the callers in this repository; not the vendor's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace StandInServer.Http
{
    /// <summary>
    /// POST /rpc/ with <c>&lt;methodCall&gt;&lt;methodName&gt;h-&gt;Name&lt;/methodName&gt;&lt;params&gt;...</c> under HTTP Basic
    /// auth of an administrator. <c>0-&gt;Create(progId)</c> gives a handle; the reply is the raw value in
    /// <c>&lt;methodResponse&gt;&lt;params&gt;&lt;param&gt;&lt;value&gt;</c>. A failed call answers "" or "0" and keeps
    /// "code:text" for <c>FunctionCall("GetLastError")</c>.
    /// </summary>
    public sealed class RpcHandler
    {
        private sealed class RpcObject
        {
            public string Kind;
            public string Name;
            public Dictionary<string, string> Props;
            public string Error = "";
        }

        private sealed class Session
        {
            public bool Super;
            public string User;
        }

        private sealed class RpcError : Exception
        {
            public RpcError(int code, string text) : base(code + ":" + text)
            {
            }
        }

        private readonly ZaltaVexTarget m_target;
        private readonly Dictionary<string, RpcObject> m_objects = new Dictionary<string, RpcObject>();
        private readonly Dictionary<string, Session> m_sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, string> m_groups = new Dictionary<string, string>();
        private readonly Dictionary<string, KeyValuePair<string, string>> m_folders = new Dictionary<string, KeyValuePair<string, string>>();
        private int m_next;

        public RpcHandler(ZaltaVexTarget target)
        {
            m_target = target;
        }

        public HttpResponse Handle(HttpRequest request)
        {
            HttpResponse denied = m_target.CheckBasic(request);
            if (denied != null)
            {
                return denied;
            }
            var doc = new XmlDocument();
            try
            {
                doc.LoadXml(request.BodyText);
            }
            catch (XmlException e)
            {
                return HttpResponse.Text(400, e.Message);
            }
            string method = doc.SelectSingleNode("/methodCall/methodName")?.InnerText ?? "";
            var args = doc.SelectNodes("/methodCall/params/param/value").Cast<XmlNode>().Select(n => n.InnerText).ToList();
            string value;
            lock (m_target.Mail)
            {
                value = Call(method, args);
            }
            m_target.Log?.Invoke("RPC " + method + "(" + (args.Count > 0 ? args[0] : "") + ") = " + (value.Length > 60 ? value.Substring(0, 60) + "..." : value));
            return HttpResponse.Text(200, "<?xml version=\"1.0\"?>\r\n<methodResponse><params><param><value>" + value + "</value></param></params></methodResponse>\r\n", "text/xml; charset=utf-8");
        }

        private string NewHandle(string prefix) => prefix + (++m_next);

        private string Call(string method, List<string> args)
        {
            int arrow = method.IndexOf("->", StringComparison.Ordinal);
            if (arrow < 0)
            {
                return "";
            }
            string handle = method.Substring(0, arrow);
            string name = method.Substring(arrow + 2);
            if (handle == "0")
            {
                string kind = Arg(args, 0);
                if (!new[] { "ZaltaVexServer.Groupware", "ZaltaVexServer.APIObject", "ZaltaVexServer.DomainObject", "ZaltaVexServer.AccountObject" }.Contains(kind))
                {
                    return "";
                }
                string h = NewHandle("O");
                m_objects[h] = new RpcObject { Kind = kind.Substring(kind.IndexOf('.') + 1) };
                return h;
            }
            if (!m_objects.TryGetValue(handle, out RpcObject obj))
            {
                return "";
            }
            bool b64 = name.Equals("FunctionCallBase64", StringComparison.OrdinalIgnoreCase);
            if (b64 || name.Equals("FunctionCall", StringComparison.OrdinalIgnoreCase))
            {
                string fn = Arg(args, 0).ToLowerInvariant();
                if (fn == "getlasterror")
                {
                    return obj.Error;
                }
                var fargs = args.Skip(1).Select(a => b64 ? Encoding.UTF8.GetString(Convert.FromBase64String(a)) : a).ToList();
                string result = Invoke(obj, () => Groupware(obj, fn, fargs));
                return b64 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(result)) : result;
            }
            return Invoke(obj, () => Method(obj, name.ToLowerInvariant(), args));
        }

        private static string Invoke(RpcObject obj, Func<string> call)
        {
            obj.Error = "";
            try
            {
                return call();
            }
            catch (RpcError e)
            {
                obj.Error = e.Message;
                return "0";
            }
        }

        private static string Arg(List<string> args, int i) => i < args.Count ? args[i] ?? "" : "";

        private static string Fail(int code, string text) => throw new RpcError(code, text);

        // ---- API, domain and account objects ----

        private string Method(RpcObject obj, string name, List<string> args)
        {
            string a0 = Arg(args, 0), a1 = Arg(args, 1);
            switch (obj.Kind + "." + name)
            {
                case "APIObject.getproperty":
                    return m_target.ServerProps().TryGetValue(a0, out string value) ? value : "";
                case "APIObject.setproperty":
                    if (!a0.StartsWith("c_", StringComparison.OrdinalIgnoreCase))
                    {
                        return Fail(3, "not a server property: " + a0);
                    }
                    m_target.SetServerProp(a0, a1);
                    return "1";
                case "APIObject.getdomainlist":
                    return string.Join(";", m_target.Domains());
                case "APIObject.setfolderacl":
                    return SetFolderAcl(a0, a1, Arg(args, 2), Arg(args, 3), Arg(args, 4));

                case "DomainObject.new":
                    if (string.IsNullOrWhiteSpace(a0) || a0.Contains("@"))
                    {
                        return Fail(3, "invalid domain name");
                    }
                    if (m_target.DomainExists(a0))
                    {
                        return Fail(2, "domain already exists");
                    }
                    obj.Name = a0.Trim().ToLowerInvariant();
                    obj.Props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    return "1";
                case "DomainObject.open":
                    if (!m_target.DomainExists(a0))
                    {
                        return Fail(1, "domain does not exist");
                    }
                    obj.Name = a0.Trim().ToLowerInvariant();
                    obj.Props = m_target.DomainProps(obj.Name);
                    return "1";
                case "DomainObject.save":
                    Opened(obj);
                    m_target.SaveDomain(obj.Name, obj.Props);
                    Directory.CreateDirectory(Path.Combine(m_target.ServerProps()["c_configpath"], obj.Name));
                    Directory.CreateDirectory(Path.Combine(m_target.ServerProps()["c_system_storage_dir_mailpath"], obj.Name));
                    return "1";
                case "DomainObject.getaccountcount":
                    Opened(obj);
                    return m_target.Accounts(obj.Name).Count(a => a0.Length == 0 || Type(a) == a0).ToString();
                case "DomainObject.getaccountlist":
                    Opened(obj);
                    return string.Join(";", m_target.Accounts(obj.Name).Select(a => a.Substring(0, a.IndexOf('@'))));
                case "DomainObject.getaccountsproperties":
                    Opened(obj);
                    var names = a1.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim().ToLowerInvariant()).ToList();
                    if (!names.Contains("u_type"))
                    {
                        names.Add("u_type");
                    }
                    var rows = m_target.Accounts(obj.Name).Where(a => a0.Length == 0 || Type(a) == a0)
                        .Select(a => new[] { a }.Concat(names.Select(n => AccountProperty(a, m_target.AccountProps(a), n))).ToArray());
                    return Table(new[] { "account" }.Concat(names).ToArray(), rows);

                case "AccountObject.new":
                    string address = m_target.Address(a0);
                    int at = address.IndexOf('@');
                    if (at <= 0 || !m_target.DomainExists(address.Substring(at + 1)))
                    {
                        return Fail(3, "domain of " + a0 + " does not exist");
                    }
                    if (m_target.AccountExists(address))
                    {
                        return Fail(2, "account already exists");
                    }
                    obj.Name = address;
                    obj.Props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    return "1";
                case "AccountObject.open":
                    if (!m_target.AccountExists(a0))
                    {
                        return Fail(1, "account does not exist");
                    }
                    obj.Name = m_target.Address(a0);
                    obj.Props = m_target.AccountProps(obj.Name);
                    return "1";
                case "AccountObject.save":
                    Opened(obj);
                    m_target.SaveAccount(obj.Name, obj.Props);
                    return "1";
                case "AccountObject.getmemberlist":
                    Opened(obj);
                    return m_target.AccountExists(obj.Name) ? string.Join("\r\n", m_target.Members(obj.Name)) : "";
                case "AccountObject.setmemberlist":
                    Opened(obj);
                    if (!m_target.AccountExists(obj.Name))
                    {
                        return Fail(1, "account is not saved");
                    }
                    m_target.SetMembers(obj.Name, a0.Split(new[] { "\r\n", "\n", ";" }, StringSplitOptions.RemoveEmptyEntries));
                    return "1";

                case "DomainObject.getproperty":
                case "AccountObject.getproperty":
                    Opened(obj);
                    return obj.Kind == "AccountObject" ? AccountProperty(obj.Name, obj.Props, a0.ToLowerInvariant()) : (obj.Props.TryGetValue(a0, out string v) ? v : "");
                case "DomainObject.setproperty":
                case "AccountObject.setproperty":
                    Opened(obj);
                    obj.Props[a0.ToLowerInvariant()] = a1;
                    return "1";
                default:
                    return Fail(4, "unknown method " + name);
            }
        }

        private static void Opened(RpcObject obj)
        {
            if (obj.Name == null)
            {
                Fail(5, "no object opened");
            }
        }

        private string Type(string address) => m_target.AccountProps(address).TryGetValue("u_type", out string t) ? t : "0";

        private string AccountProperty(string address, Dictionary<string, string> props, string name)
        {
            // a mailing list's members are M_ListFile_Contents, a group's G_ListFile_Contents
            if ((name == "m_listfile_contents" ? Type(address) == "1" : name == "g_listfile_contents" && Type(address) == "7") && m_target.AccountExists(address))
            {
                return string.Join("\r\n", m_target.Members(address));
            }
            return props.TryGetValue(name, out string value) ? value : name == "u_type" ? "0" : "";
        }

        /// <summary>Table reply: CRLF rows, the first the headers, fields joined by '&amp;', values URL-encoded.</summary>
        private static string Table(string[] headers, IEnumerable<string[]> rows)
        {
            var sb = new StringBuilder(string.Join("&", headers)).Append("\r\n");
            foreach (string[] row in rows)
            {
                sb.Append(string.Join("&", row.Select(v => Uri.EscapeDataString(v ?? "")))).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>Grants IMAP rights on a mail folder: the folder's ACL and a line in the account's ACL file.</summary>
        private string SetFolderAcl(string folder, string user, string owner, string aclFile, string rights)
        {
            string address = m_target.Address(owner);
            int at = address.IndexOf('@');
            if (at <= 0 || !(m_target.AccountExists(address) || m_target.Mail.UserExists(address)))
            {
                return Fail(1, "account " + owner + " does not exist");
            }
            folder = folder.Replace("&amp;", "&").Replace('\\', '/');
            MailboxRef mailbox = m_target.Mail.Resolve(address, folder);
            if (mailbox != null && mailbox.Exists)
            {
                FolderMeta meta = FolderMeta.Load(mailbox.Dir);
                meta.Acl[user] = rights;
                meta.Save();
            }
            string dir = Path.Combine(m_target.ServerProps()["c_system_storage_dir_mailpath"], address.Substring(at + 1), address.Substring(0, at));
            string file = Path.Combine(dir, Path.GetFileName((aclFile ?? "").Replace('\\', '/')) is string n && n.Length > 0 ? n : "acl.dat");
            Directory.CreateDirectory(dir);
            var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
            lines.RemoveAll(l => l.StartsWith(folder + "\t" + user + "\t", StringComparison.OrdinalIgnoreCase));
            lines.Add(folder + "\t" + user + "\t" + rights);
            File.WriteAllLines(file, lines);
            return "1";
        }

        // ---- groupware ----

        private string Email(string gid)
        {
            return m_groups.TryGetValue(gid ?? "", out string email) ? email : Fail(6, "invalid group id");
        }

        private KeyValuePair<string, string> Folder(string fid)
        {
            return m_folders.TryGetValue(fid ?? "", out var folder) ? folder : throw new RpcError(7, "invalid folder id");
        }

        private string FolderDirOf(string gid, string path)
        {
            return m_target.FolderDir(Email(gid), path) ?? Fail(3, "invalid folder name");
        }

        /// <summary>Folder directories an item id may be in: the folder of a fid, or every folder of a gid's user.</summary>
        private IEnumerable<string> Scope(string id)
        {
            if (m_folders.TryGetValue(id ?? "", out var folder))
            {
                return new[] { m_target.FolderDir(folder.Key, folder.Value) };
            }
            return m_target.Folders(Email(id)).Select(f => f.Value);
        }

        private string FindItem(string id, string oid)
        {
            return Scope(id).Select(d => ZaltaVexTarget.ItemFile(d, oid)).FirstOrDefault(f => f != null) ?? Fail(1, "item not found");
        }

        private static Dictionary<string, string> Params(string file)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string p = file + ".params";
            foreach (string pair in (File.Exists(p) ? File.ReadAllText(p) : "").Split(';', '&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                {
                    result[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1);
                }
            }
            return result;
        }

        private static string Oid(string file)
        {
            string name = Path.GetFileName(file);
            string ext = new[] { ".eas.xml", ".doc.xml", ".vcf", ".ics" }.FirstOrDefault(name.EndsWith) ?? "";
            return name.Substring(0, name.Length - ext.Length);
        }

        private static string[] ItemRow(string file)
        {
            var p = Params(file);
            bool doc = p.TryGetValue("EvnLocation", out string loc);
            // a document's EvnComplete is its file size; Evn_Created a FILETIME
            return new[] { Oid(file), Path.GetFileName(file).Substring(Oid(file).Length + 1), doc ? loc : "", doc ? Body(file, "").Length.ToString() : "1", new FileInfo(file).Length.ToString(),
                doc ? loc : Oid(file), File.GetLastWriteTimeUtc(file).ToFileTimeUtc().ToString() };
        }

        private static readonly string[] s_itemHeaders = { "EVN_ID", "EVN_TYPE", "EvnLocation", "EvnComplete", "EVN_SIZE", "EvnTitle", "Evn_Created" };

        private string Groupware(RpcObject obj, string fn, List<string> a)
        {
            if (obj.Kind != "Groupware")
            {
                return Fail(4, "not a groupware object");
            }
            string a0 = Arg(a, 0), a1 = Arg(a, 1), a2 = Arg(a, 2), a3 = Arg(a, 3);
            switch (fn)
            {
                case "loginuser":
                {
                    var server = m_target.ServerProps();
                    bool super = a0.Equals(server["c_gw_superuser"], StringComparison.OrdinalIgnoreCase) && a1 == server["c_gw_superpass"];
                    bool user = !super && m_target.AccountExists(a0) && m_target.AccountProps(a0).TryGetValue("u_password", out string pass) && pass == a1 && a1.Length > 0;
                    if (!super && !user)
                    {
                        return Fail(8, "invalid login");
                    }
                    string sid = NewHandle("S");
                    m_sessions[sid] = new Session { Super = super, User = super ? null : m_target.Address(a0) };
                    return sid;
                }
                case "substituteuser":
                {
                    if (!m_sessions.TryGetValue(a0, out Session session) || !session.Super)
                    {
                        return Fail(9, "not a superuser session");
                    }
                    string address = m_target.Address(a1);
                    if (!m_target.AccountExists(address) && !m_target.Mail.UserExists(address))
                    {
                        return Fail(1, "user does not exist");
                    }
                    session.User = address;
                    return "1";
                }
                case "logoutuser":
                    return m_sessions.Remove(a0) ? "1" : "0";
                case "opengroup":
                {
                    if (!m_sessions.TryGetValue(a0, out Session session) || session.User == null)
                    {
                        return Fail(9, "no user session");
                    }
                    Directory.CreateDirectory(m_target.Mail.UserDir(session.User));
                    string gid = NewHandle("G");
                    m_groups[gid] = session.User;
                    return gid;
                }
                case "getfolderlist":
                {
                    string email = Email(a0);
                    var rows = m_target.Folders(email).Select(f => new[] { f.Key, "", email, "", ZaltaVexTarget.ItemIds(f.Value).Count.ToString(), m_target.TypeChar(f.Value), "" });
                    return Table(new[] { "FDR_NAME", "FDR_ID", "FDR_OWNER", "FDR_RIGHTS", "FDR_COUNT", "FDR_TYPE", "" }, rows);
                }
                case "openfolder":
                {
                    string dir = FolderDirOf(a0, a1);
                    if (!Directory.Exists(dir))
                    {
                        return Fail(1, "folder does not exist");
                    }
                    string fid = NewHandle("F");
                    m_folders[fid] = new KeyValuePair<string, string>(Email(a0), a1.Replace('\\', '/').Trim('/'));
                    return fid;
                }
                case "closefolder":
                    return m_folders.Remove(a0) ? "1" : "0";
                case "addfolder":
                {
                    if (a2.Equals("S", StringComparison.OrdinalIgnoreCase))
                    {
                        string file = Path.Combine(m_target.AccountDir(Email(a0)) ?? Fail(1, "no account"), "subscriptions.txt");
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        var subs = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
                        if (!subs.Contains(a1))
                        {
                            subs.Add(a1);
                        }
                        File.WriteAllLines(file, subs);
                        return "1";
                    }
                    string dir = FolderDirOf(a0, a1);
                    if (Directory.Exists(dir) && m_target.TypeChar(dir) == "M" && !a2.Equals("M", StringComparison.OrdinalIgnoreCase))
                    {
                        // a mail folder made over IMAP becomes a groupware folder of the type asked for
                        FolderMeta meta = FolderMeta.Load(dir);
                        meta.Type = ZaltaVexTarget.TypeName(a2);
                        meta.Save();
                        return "1";
                    }
                    if (Directory.Exists(dir))
                    {
                        return Fail(27, "directory already exists");
                    }
                    m_target.Mail.CreateFolder(dir, ZaltaVexTarget.TypeName(a2), new List<string>());
                    return "1";
                }
                case "deletefolder":
                {
                    string dir = FolderDirOf(a0, a1);
                    if (!Directory.Exists(dir))
                    {
                        return Fail(1, "folder does not exist");
                    }
                    Directory.Delete(dir, true);
                    return "1";
                }
                case "unsubscribe":
                {
                    string file = Path.Combine(m_target.AccountDir(Email(a0)) ?? Fail(1, "no account"), "subscriptions.txt");
                    var subs = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
                    if (subs.RemoveAll(s => s.Equals(a1, StringComparison.OrdinalIgnoreCase)) == 0)
                    {
                        return Fail(1, "not subscribed");
                    }
                    File.WriteAllLines(file, subs);
                    return "1";
                }
                case "addfolderright":
                {
                    string dir = FolderDirOf(a0, a1);
                    if (!Directory.Exists(dir) || a2.Length == 0)
                    {
                        return Fail(1, "folder does not exist");
                    }
                    string file = Path.Combine(dir, ".rights");
                    var rights = ZaltaVexTarget.LoadProps(file);
                    rights[a2] = a3;
                    ZaltaVexTarget.SaveProps(file, rights);
                    return "1";
                }
                case "addvcard":
                case "addvcalendar":
                {
                    var folder = Folder(a0);
                    string dir = m_target.FolderDir(folder.Key, folder.Value);
                    if (a1.Length == 0)
                    {
                        return Fail(3, "empty item");
                    }
                    string oid = ZaltaVexTarget.SafeId(a2.Length > 0 ? a2 : Guid.NewGuid().ToString("N"));
                    string ext = a3.Contains("EAS=8") ? ".eas.xml" : a3.Contains("EvnLocation=") ? ".doc.xml" : fn == "addvcard" ? ".vcf" : ".ics";
                    string old;
                    while ((old = ZaltaVexTarget.ItemFile(dir, oid)) != null)
                    {
                        File.Delete(old);
                    }
                    File.WriteAllText(Path.Combine(dir, oid + ext), a1);
                    File.Delete(Path.Combine(dir, oid + ext + ".params"));
                    if (a3.Length > 0)
                    {
                        File.WriteAllText(Path.Combine(dir, oid + ext + ".params"), a3);
                    }
                    return oid;
                }
                case "setcontactcertificate":
                {
                    var folder = Folder(a0);
                    string dir = m_target.FolderDir(folder.Key, folder.Value);
                    if (ZaltaVexTarget.ItemFile(dir, a1) == null || a2.Length == 0)
                    {
                        return Fail(1, "contact does not exist");
                    }
                    File.WriteAllText(Path.Combine(dir, ZaltaVexTarget.SafeId(a1) + ".pem"), a2);
                    return "1";
                }
                case "deleteitem":
                {
                    string file = FindItem(a0, a1);
                    string prefix = Oid(file) + ".";
                    foreach (string f in Directory.GetFiles(Path.GetDirectoryName(file)).Where(f => Path.GetFileName(f).StartsWith(prefix, StringComparison.Ordinal)))
                    {
                        File.Delete(f);
                    }
                    return "1";
                }
                case "setmyvcard":
                case "getmyvcard":
                {
                    string account = m_target.AccountDir(Email(a0));
                    if (account == null || !m_target.AccountExists(Email(a0)))
                    {
                        return Fail(1, "no account");
                    }
                    string file = Path.Combine(account, "vcard.vcf");
                    if (fn == "getmyvcard")
                    {
                        return File.Exists(file) ? File.ReadAllText(file) : Fail(1, "no vcard");
                    }
                    File.WriteAllText(file, a1);
                    return "1";
                }
                case "getvcard":
                case "getvcalendar":
                    return File.ReadAllText(FindItem(a0, a1));
                case "createrevision":
                {
                    string file = FindItem(a0, a1);
                    string rev = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                    while (File.Exists(file + ".rev." + rev))
                    {
                        rev = (long.Parse(rev) + 1).ToString();
                    }
                    File.Copy(file, file + ".rev." + rev);
                    if (a2.Length > 0)
                    {
                        File.WriteAllText(file + ".rev." + rev + ".params", a2);
                    }
                    return rev;
                }
                case "revisionexistsforcurrentversion":
                {
                    string file = FindItem(a0, a1);
                    byte[] current = File.ReadAllBytes(file);
                    return Revisions(file).Any(r => File.ReadAllBytes(file + ".rev." + r).SequenceEqual(current)) ? "1" : "0";
                }
                case "getitemrevisionlist":
                {
                    string file = FindItem(a0, a1);
                    string[] names = { "RevComment", "RevEmail", "RevTimeStamp" };
                    return Table(new[] { "RevID", "RevSize" }.Concat(names).ToArray(), Revisions(file).Select(r => new[]
                    {
                        r, new FileInfo(file + ".rev." + r).Length.ToString()
                    }.Concat(names.Select(n => Params(file + ".rev." + r).TryGetValue(n, out string v) ? v : "")).ToArray()));
                }
                case "deleteitemrevision":
                case "edititemrevision":
                {
                    string rev = FindItem(a0, a1) + ".rev." + ZaltaVexTarget.SafeId(a2);
                    if (!File.Exists(rev))
                    {
                        return Fail(1, "revision does not exist");
                    }
                    if (fn == "edititemrevision")
                    {
                        File.WriteAllText(rev + ".params", a3);
                        return "1";
                    }
                    File.Delete(rev);
                    File.Delete(rev + ".params");
                    return "1";
                }
                case "getitemlist":
                {
                    var folder = Folder(a0);
                    string dir = m_target.FolderDir(folder.Key, folder.Value);
                    return Table(s_itemHeaders, ZaltaVexTarget.ItemIds(dir).Select(id => ItemRow(ZaltaVexTarget.ItemFile(dir, id))));
                }
                case "getiteminfo":
                    return Table(s_itemHeaders, new[] { ItemRow(FindItem(a0, a1)) });
                case "getattachmentlist":
                {
                    string file = FindItem(a0, a1);
                    Params(file).TryGetValue("EvnLocation", out string name);
                    return Table(new[] { "AttName", "AttSize", "AttType" }, name == null ? new string[0][] : new[] { new[] { name, Body(file, a3).Length.ToString(), "F" } });
                }
                case "getattachment":
                {
                    string file = a1.Length > 0 ? FindItem(a0, a1)
                        : Scope(a0).SelectMany(d => ZaltaVexTarget.ItemIds(d).Select(id => ZaltaVexTarget.ItemFile(d, id)))
                            .FirstOrDefault(f => Params(f).TryGetValue("EvnLocation", out string loc) && loc == a2) ?? Fail(1, "attachment not found");
                    return Encoding.UTF8.GetString(Body(file, a3));
                }
                default:
                    return Fail(4, "unknown function " + fn);
            }
        }

        private static List<string> Revisions(string file)
        {
            string prefix = Path.GetFileName(file) + ".rev.";
            return Directory.GetFiles(Path.GetDirectoryName(file)).Select(Path.GetFileName)
                .Where(f => f.StartsWith(prefix, StringComparison.Ordinal) && !f.EndsWith(".params")).Select(f => f.Substring(prefix.Length)).OrderBy(r => r, StringComparer.Ordinal).ToList();
        }

        /// <summary>The file content of a document item (its base64 &lt;body&gt;), of a revision when one is named.</summary>
        private static byte[] Body(string file, string rev)
        {
            string path = string.IsNullOrEmpty(rev) ? file : file + ".rev." + ZaltaVexTarget.SafeId(rev);
            if (!File.Exists(path))
            {
                Fail(1, "revision does not exist");
            }
            var doc = new XmlDocument();
            try
            {
                doc.LoadXml(File.ReadAllText(path));
                XmlNode body = doc.SelectSingleNode("//body");
                return body == null ? new byte[0] : Convert.FromBase64String(body.InnerText.Trim());
            }
            catch (Exception e) when (e is XmlException || e is FormatException)
            {
                return File.ReadAllBytes(path);
            }
        }
    }
}
