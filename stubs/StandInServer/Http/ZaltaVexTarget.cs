// Stand-in for the ZaltaVex server's administration data (server, domain and account objects, groupware items,
// rules and the files reached over RCP): own code written from the callers in this repository; not the vendor's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StandInServer.Http
{
    /// <summary>
    /// The ZaltaVex target's data in <c>&lt;data&gt;/zaltavex-server</c>: <c>server.txt</c> (server properties),
    /// <c>domains/&lt;domain&gt;/domain.txt</c>, <c>domains/&lt;domain&gt;/accounts/&lt;alias&gt;/</c> (<c>account.txt</c>,
    /// <c>members.txt</c>, <c>rules/</c>, <c>subscriptions.txt</c>, <c>vcard.vcf</c>), <c>config/</c>, <c>mail/</c> and
    /// <c>archive/</c> (the paths the server reports). Groupware folders are the IMAP folders of
    /// <c>&lt;data&gt;/zaltavex/&lt;email&gt;/</c>; their items lie beside the messages as <c>&lt;oid&gt;.vcf</c>,
    /// <c>.ics</c>, <c>.eas.xml</c>, <c>.doc.xml</c> (with <c>.params</c>, <c>.rev.&lt;id&gt;</c>, <c>.pem</c>).
    /// Property files hold "name=value" lines with lower-case names. Callers lock <see cref="Mail"/>.
    /// </summary>
    public sealed class ZaltaVexTarget
    {
        public ZaltaVexTarget(Server server)
        {
            Mail = server.ZaltaVex;
            Root = Path.Combine(server.DataDir, "zaltavex-server");
            Log = server.Trace;
        }

        public MailStore Mail { get; }

        public string Root { get; }

        public Action<string> Log { get; }

        /// <summary>Registers /rpc/, /zaltavexapi/, /webmail/server/populate.php and /rcp/ on the server's HTTP listener.</summary>
        public static void Register(Server server)
        {
            var target = new ZaltaVexTarget(server);
            server.Http.Map("/rpc/", new RpcHandler(target).Handle);
            server.Http.Map("/zaltavexapi/", new AdminApiHandler(target).Handle);
            server.Http.Map("/webmail/server/populate.php", target.Populate);
            server.Http.Map("/rcp/", new RcpHandler(target).Handle);
        }

        /// <summary>True for an administrator of the IMAP store's users.txt (lines "login password admin").</summary>
        public bool IsAdmin(string user, string password)
        {
            lock (Mail)
            {
                return user != null && Mail.CheckPassword(user, password, out bool admin) && admin;
            }
        }

        /// <summary>Checks HTTP Basic credentials; null when they belong to an administrator, else the 401 reply.</summary>
        public HttpResponse CheckBasic(HttpRequest request)
        {
            string auth = request.Header("Authorization");
            if (auth != null && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string pair;
                try
                {
                    pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
                }
                catch (FormatException)
                {
                    pair = "";
                }
                int colon = pair.IndexOf(':');
                if (colon > 0 && IsAdmin(pair.Substring(0, colon), pair.Substring(colon + 1)))
                {
                    return null;
                }
            }
            var denied = HttpResponse.Text(401, "Unauthorized");
            denied.Headers["WWW-Authenticate"] = "Basic realm=\"ZaltaVex\"";
            return denied;
        }

        private HttpResponse Populate(HttpRequest request)
        {
            string account = Query(request.Query, "account");
            if (string.IsNullOrEmpty(account))
            {
                return HttpResponse.Text(400, "account missing");
            }
            lock (Mail)
            {
                Directory.CreateDirectory(Root);
                File.AppendAllText(Path.Combine(Root, "populate.log"), DateTime.UtcNow.ToString("s") + " " + account + "\n");
            }
            return HttpResponse.Text(200, "OK");
        }

        public static string Query(string query, string name)
        {
            foreach (string pair in (query ?? "").Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && Uri.UnescapeDataString(pair.Substring(0, eq)) == name)
                {
                    return Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            }
            return null;
        }

        // ---- property files ----

        public static Dictionary<string, string> LoadProps(string file)
        {
            var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                    {
                        props[line.Substring(0, eq)] = Unescape(line.Substring(eq + 1));
                    }
                }
            }
            return props;
        }

        public static void SaveProps(string file, Dictionary<string, string> props)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, props.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key.ToLowerInvariant() + "=" + Escape(p.Value)));
        }

        private static string Escape(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private static string Unescape(string value)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    char c = value[++i];
                    sb.Append(c == 'r' ? '\r' : c == 'n' ? '\n' : c);
                }
                else
                {
                    sb.Append(value[i]);
                }
            }
            return sb.ToString();
        }

        // ---- server ----

        private string ServerFile => Path.Combine(Root, "server.txt");

        /// <summary>The server properties; written with the defaults of a fresh server on first use.</summary>
        public Dictionary<string, string> ServerProps()
        {
            if (!File.Exists(ServerFile))
            {
                string Dir(string name) => Path.Combine(Root, name) + Path.DirectorySeparatorChar;
                var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["c_version"] = "13.0.0.0",
                    ["c_os"] = Path.DirectorySeparatorChar == '/' ? "1" : "0",
                    ["c_timezone"] = "0",
                    ["c_configpath"] = Dir("config"),
                    ["c_system_storage_dir_mailpath"] = Dir("mail"),
                    ["c_backup"] = Dir("backup"),
                    ["c_gw_superuser"] = "gwsuperuser",
                    ["c_gw_superpass"] = Guid.NewGuid().ToString("N").Substring(0, 12),
                    ["c_system_tools_autoarchive_path"] = Dir("archive"),
                    ["c_system_tools_autoarchive_imaparchivename"] = "Archive",
                    ["c_accounts_policies_pass_enable"] = "1",
                    ["c_accounts_policies_pass_denyexport"] = "0",
                    ["c_accounts_policies_pass_allowadminpass"] = "1"
                };
                SaveProps(ServerFile, props);
                foreach (string dir in new[] { "config", "mail", "backup", "archive" })
                {
                    Directory.CreateDirectory(Path.Combine(Root, dir));
                }
            }
            return LoadProps(ServerFile);
        }

        public void SetServerProp(string name, string value)
        {
            var props = ServerProps();
            props[name] = value;
            SaveProps(ServerFile, props);
        }

        // ---- domains and accounts ----

        private static string Safe(string name)
        {
            name = (name ?? "").Trim().ToLowerInvariant();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name.Length == 0 || name.StartsWith(".") ? "_" + name : name;
        }

        private string DomainDir(string domain) => Path.Combine(Root, "domains", Safe(domain));

        public bool DomainExists(string domain) => !string.IsNullOrEmpty(domain) && File.Exists(Path.Combine(DomainDir(domain), "domain.txt"));

        public List<string> Domains()
        {
            string dir = Path.Combine(Root, "domains");
            return Directory.Exists(dir)
                ? Directory.GetDirectories(dir).Where(d => File.Exists(Path.Combine(d, "domain.txt"))).Select(Path.GetFileName).OrderBy(d => d, StringComparer.Ordinal).ToList()
                : new List<string>();
        }

        public Dictionary<string, string> DomainProps(string domain) => LoadProps(Path.Combine(DomainDir(domain), "domain.txt"));

        public void SaveDomain(string domain, Dictionary<string, string> props)
        {
            props["d_name"] = domain.ToLowerInvariant();
            SaveProps(Path.Combine(DomainDir(domain), "domain.txt"), props);
        }

        /// <summary>Full address of an account: "alias@domain" as given, or "alias" in the only domain.</summary>
        public string Address(string account)
        {
            account = (account ?? "").Trim().ToLowerInvariant();
            if (!account.Contains("@"))
            {
                var domains = Domains();
                if (domains.Count == 1)
                {
                    account += "@" + domains[0];
                }
            }
            return account;
        }

        public string AccountDir(string address)
        {
            address = Address(address);
            int at = address.IndexOf('@');
            return at <= 0 ? null : Path.Combine(DomainDir(address.Substring(at + 1)), "accounts", Safe(address.Substring(0, at)));
        }

        public bool AccountExists(string address)
        {
            string dir = AccountDir(address);
            return dir != null && File.Exists(Path.Combine(dir, "account.txt"));
        }

        public Dictionary<string, string> AccountProps(string address) => LoadProps(Path.Combine(AccountDir(address), "account.txt"));

        /// <summary>Writes an account; a new user, group or resource also gets its mailbox and an IMAP login.</summary>
        public void SaveAccount(string address, Dictionary<string, string> props)
        {
            address = Address(address);
            bool created = !AccountExists(address);
            props["u_alias"] = address.Substring(0, address.IndexOf('@'));
            if (!props.ContainsKey("u_type"))
            {
                props["u_type"] = "0";
            }
            if (string.IsNullOrEmpty(props.TryGetValue("u_aliaslist", out string list) ? list : null))
            {
                props["u_aliaslist"] = address;
            }
            SaveProps(Path.Combine(AccountDir(address), "account.txt"), props);
            string type = props["u_type"];
            if (type == "0" || type == "7" || type == "8")
            {
                Directory.CreateDirectory(Mail.UserDir(address));
                props.TryGetValue("u_password", out string password);
                string users = Path.Combine(Mail.Root, "users.txt");
                bool listed = File.Exists(users) && File.ReadAllLines(users).Any(l => l.Split(' ')[0].Equals(address, StringComparison.OrdinalIgnoreCase));
                if (created && !listed && !string.IsNullOrEmpty(password) && !password.Any(char.IsWhiteSpace))
                {
                    File.AppendAllText(users, address + " " + password + "\n");
                }
            }
        }

        /// <summary>Addresses of a domain's accounts.</summary>
        public List<string> Accounts(string domain)
        {
            string dir = Path.Combine(DomainDir(domain), "accounts");
            return Directory.Exists(dir)
                ? Directory.GetDirectories(dir).Where(d => File.Exists(Path.Combine(d, "account.txt"))).Select(d => Path.GetFileName(d) + "@" + domain.ToLowerInvariant()).OrderBy(a => a, StringComparer.Ordinal).ToList()
                : new List<string>();
        }

        public List<string> Members(string address)
        {
            string file = Path.Combine(AccountDir(address), "members.txt");
            return File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Length > 0).ToList() : new List<string>();
        }

        public void SetMembers(string address, IEnumerable<string> members)
        {
            string file = Path.Combine(AccountDir(address), "members.txt");
            File.WriteAllLines(file, members.Select(m => m.Trim()).Where(m => m.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        // ---- groupware folders ----

        /// <summary>Directory of a groupware folder ("Calendar/Sub") in the user's IMAP mailbox; null for a bad name.</summary>
        public string FolderDir(string email, string path)
        {
            string dir = Mail.UserDir(email);
            foreach (string seg in (path ?? "").Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (seg.StartsWith(".") || seg.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return null;
                }
                dir = Path.Combine(dir, seg);
            }
            return dir == Mail.UserDir(email) ? null : dir;
        }

        /// <summary>The user's folders as (path, dir), depth first.</summary>
        public List<KeyValuePair<string, string>> Folders(string email)
        {
            var result = new List<KeyValuePair<string, string>>();
            void Walk(string dir, string prefix)
            {
                foreach (string sub in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal))
                {
                    string name = Path.GetFileName(sub);
                    if (!name.StartsWith("."))
                    {
                        result.Add(new KeyValuePair<string, string>(prefix + name, sub));
                        Walk(sub, prefix + name + "/");
                    }
                }
            }
            string root = Mail.UserDir(email);
            if (Directory.Exists(root))
            {
                Walk(root, "");
            }
            return result;
        }

        private static readonly string[] s_typeChars = { "E", "C", "T", "N", "J", "F", "M" };
        private static readonly string[] s_typeNames = { "Event", "Contact", "Task", "Note", "Journal", "Files", "Mail" };

        /// <summary>Stored IMAP folder type for a groupware type character, and back.</summary>
        public static string TypeName(string typeChar)
        {
            int i = Array.IndexOf(s_typeChars, (typeChar ?? "").ToUpperInvariant());
            return i < 0 ? (string.IsNullOrEmpty(typeChar) ? "RSS" : "Mail") : s_typeNames[i];
        }

        public string TypeChar(string dir)
        {
            string flag = Mail.TypeFlag(FolderMeta.Load(dir).Type) ?? "";
            for (int i = 0; i < s_typeNames.Length; i++)
            {
                if (flag.Equals("\\" + s_typeNames[i], StringComparison.OrdinalIgnoreCase) || (i == 2 && flag == "\\Task") || (i == 3 && flag == "\\Note"))
                {
                    return s_typeChars[i];
                }
            }
            return flag == "\\RSS" ? "R" : "M";
        }

        public static string SafeId(string id)
        {
            id = (id ?? "").Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                id = id.Replace(c, '_');
            }
            return id.Replace("..", "__");
        }

        /// <summary>The item's main file in a folder (vcf, ics, eas.xml or doc.xml), or null.</summary>
        public static string ItemFile(string dir, string oid)
        {
            oid = SafeId(oid);
            if (oid.Length == 0 || !Directory.Exists(dir))
            {
                return null;
            }
            return new[] { ".vcf", ".ics", ".eas.xml", ".doc.xml" }.Select(e => Path.Combine(dir, oid + e)).FirstOrDefault(File.Exists);
        }

        public static List<string> ItemIds(string dir)
        {
            if (!Directory.Exists(dir))
            {
                return new List<string>();
            }
            return Directory.GetFiles(dir).Select(Path.GetFileName)
                .Select(f => new[] { ".vcf", ".ics", ".eas.xml", ".doc.xml" }.Where(f.EndsWith).Select(e => f.Substring(0, f.Length - e.Length)).FirstOrDefault())
                .Where(id => id != null && !id.Contains(".rev.")).OrderBy(id => id, StringComparer.Ordinal).ToList();
        }
    }
}
