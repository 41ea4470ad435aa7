// Stand-in for the Kerio Connect Admin API (JSON-RPC 2.0 at /admin/api/jsonrpc/): own code written from the callers in
// this repository (KerioApi, the Kerio finder and user provider); not the vendor's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace StandInServer.Http
{
    /// <summary>
    /// The Kerio Admin API over the directory in <c>&lt;data&gt;/kerio</c>: <c>admin.txt</c> (first line
    /// "login password [calls]": the administrator, and optionally how many calls a session serves before it expires),
    /// <c>directory.json</c> (domains with their users, groups, aliases, resources, mailing lists and company contacts)
    /// and <c>photos/</c>; every mailbox folder <c>&lt;login&gt;@&lt;domain&gt;</c> of the Kerio IMAP store is a user too.
    /// Session.login gives a token (X-Token) and a cookie; both must come back, else the error -32001 (session expired).
    /// </summary>
    public sealed class KerioAdminHandler
    {
        private const string CookieName = "SESSION_KERIO_ADMIN";
        private readonly string m_root;
        private readonly Action<string> m_log;
        private readonly Dictionary<string, Session> m_sessions = new Dictionary<string, Session>();

        private sealed class Session
        {
            public string Cookie;
            public int CallsLeft;
        }

        public KerioAdminHandler(Server server)
        {
            m_root = server.Kerio.Root;
            m_log = server.Trace;
        }

        /// <summary>Registers /admin/api/jsonrpc/ and the photo downloads (/admin/api/photo/) on the server's HTTP listener.</summary>
        public static void Register(Server server)
        {
            var handler = new KerioAdminHandler(server);
            server.Http.Map("/admin/api/jsonrpc/", handler.HandleRpc);
            server.Http.Map("/admin/api/photo/", handler.HandlePhoto);
        }

        public HttpResponse HandleRpc(HttpRequest request)
        {
            Dictionary<string, object> call;
            try
            {
                call = Json.Parse(request.BodyText) as Dictionary<string, object>;
            }
            catch (FormatException e)
            {
                return Reply(null, null, -32700, "Parse error: " + e.Message);
            }
            // A body that parses to something other than an object, such as a batch array or a
            // bare number, leaves call null here. It goes on with a null method and is answered
            // -32001 or -32601, where JSON-RPC 2.0 answers -32600 Invalid Request and runs each
            // call of a batch. A missing or wrong "jsonrpc" member is not checked either, unlike
            // JSON-RPC 2.0, which treats it as invalid.
            object id = call != null && call.TryGetValue("id", out object i) ? i : null;
            string method = Str(call, "method");
            // Params given by position as a JSON array, which JSON-RPC 2.0 allows, are treated as
            // an empty object in this stub, so every named parameter reads as null.
            var p = Get(call, "params") as Dictionary<string, object> ?? new Dictionary<string, object>();
            try
            {
                if (method == "Session.login")
                {
                    return Login(id, p);
                }
                if (!CheckSession(request, method == "Session.logout"))
                {
                    return Reply(id, null, -32001, "Session expired.");
                }
                object result = Call(method, p);
                // Every request gets a reply here, even one without an "id" member. JSON-RPC 2.0
                // counts such a request as a notification that must not be answered; this stub
                // sends a reply with a null id.
                return result == null ? Reply(id, null, -32601, "Method not found: " + method) : Reply(id, result, 0, null);
            }
            finally
            {
                m_log?.Invoke("KERIO " + method);
            }
        }

        public HttpResponse HandlePhoto(HttpRequest request)
        {
            if (!CheckSession(request, false, false))
            {
                return HttpResponse.Text(401, "Unauthorized");
            }
            string file = Path.Combine(m_root, "photos", Path.GetFileName(Uri.UnescapeDataString(request.Path.Substring("/admin/api/photo/".Length))));
            return File.Exists(file) ? new HttpResponse { ContentType = "image/jpeg", Body = File.ReadAllBytes(file) } : HttpResponse.Text(404, "Not found");
        }

        private HttpResponse Login(object id, Dictionary<string, object> p)
        {
            string adminFile = Path.Combine(m_root, "admin.txt");
            string[] admin = File.Exists(adminFile) ? (File.ReadAllLines(adminFile).FirstOrDefault() ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            if (admin.Length < 2 || !admin[0].Equals(Str(p, "userName"), StringComparison.OrdinalIgnoreCase) || admin[1] != Str(p, "password"))
            {
                return Reply(id, null, -32000, "Invalid user name or password.");
            }
            var session = new Session { Cookie = Guid.NewGuid().ToString("N"), CallsLeft = admin.Length > 2 ? int.Parse(admin[2]) : int.MaxValue };
            string token = Guid.NewGuid().ToString("N");
            lock (m_sessions)
            {
                m_sessions[token] = session;
            }
            HttpResponse response = Reply(id, new Dictionary<string, object> { { "token", token } }, 0, null);
            response.Headers["Set-Cookie"] = CookieName + "=" + session.Cookie + "; Path=/admin/; HttpOnly";
            return response;
        }

        /// <summary>True when the X-Token and the cookie name a live session; a call uses one of its calls up.</summary>
        private bool CheckSession(HttpRequest request, bool end, bool count = true)
        {
            string token = request.Header("X-Token") ?? "";
            string cookie = (request.Header("Cookie") ?? "").Split(';').Select(c => c.Trim())
                .Where(c => c.StartsWith(CookieName + "=", StringComparison.Ordinal)).Select(c => c.Substring(CookieName.Length + 1)).FirstOrDefault();
            lock (m_sessions)
            {
                if (!m_sessions.TryGetValue(token, out Session session) || session.Cookie != cookie)
                {
                    return false;
                }
                if (end || (count && --session.CallsLeft < 0))
                {
                    m_sessions.Remove(token);
                    return end;
                }
                return true;
            }
        }

        /// <summary>The result of a method, or null when there is no such method.</summary>
        private object Call(string method, Dictionary<string, object> p)
        {
            KerioDirectory dir = KerioDirectory.Load(m_root);
            var query = Get(p, "query") as Dictionary<string, object>;
            string domainId = Str(p, "domainId");
            switch (method)
            {
                case "Session.logout":
                    return new Dictionary<string, object>();
                case "Domains.getSettings":
                    return new Dictionary<string, object> { { "setting", new Dictionary<string, object> { { "publicFoldersPerDomain", dir.PublicFoldersPerDomain } } } };
                case "Domains.get":
                    return List(dir.Domains.Select(d => d.Info), query);
                case "Users.get":
                    return List(dir.Domain(domainId)?.Users, query);
                case "Groups.get":
                    return List(dir.Domain(domainId)?.Groups, query);
                case "Aliases.get":
                    return List(dir.Domain(domainId)?.Aliases, query);
                case "Resources.get":
                    return List(dir.Domain(domainId)?.Resources, query);
                case "MailingLists.get":
                    return List(dir.Domain(domainId)?.MailingLists.Select(m => m.Info), query);
                case "MailingLists.getMlUserList":
                    var list = dir.Domains.SelectMany(d => d.MailingLists).FirstOrDefault(m => Str(m.Info, "id") == Str(p, "mlId"));
                    return List(list?.Members, null);
                case "CompanyContacts.getAvailable":
                    return List(dir.Domain(domainId)?.CompanyContacts, query);
                case "Users.getPersonalContact":
                    var ids = (Get(p, "userIds") as List<object> ?? new List<object>()).Select(o => o as string);
                    var contacts = dir.Domains.SelectMany(d => d.PersonalContacts).Where(c => ids.Contains(Str(c, "userId"))).Cast<object>().ToList();
                    return new Dictionary<string, object> { { "contacts", contacts } };
                default:
                    return null;
            }
        }

        /// <summary>The items matching the query's conditions ("Eq" or "Like"; "And" or "Or"), from start, at most limit (-1: all).</summary>
        private static Dictionary<string, object> List(IEnumerable<Dictionary<string, object>> items, Dictionary<string, object> query)
        {
            var all = (items ?? Enumerable.Empty<Dictionary<string, object>>()).ToList();
            var conditions = (Get(query, "conditions") as List<object> ?? new List<object>()).OfType<Dictionary<string, object>>().ToList();
            bool or = "Or".Equals(Str(query, "combining"), StringComparison.OrdinalIgnoreCase);
            if (conditions.Count > 0)
            {
                Func<Dictionary<string, object>, Dictionary<string, object>, bool> match = (item, c) =>
                {
                    object field = Get(item, Str(c, "fieldName"));
                    var values = field is List<object> l ? l : new List<object> { field };
                    string wanted = Str(c, "value") ?? "";
                    bool like = "Like".Equals(Str(c, "comparator"), StringComparison.OrdinalIgnoreCase);
                    return values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "")
                        .Any(v => like ? v.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0 : v.Equals(wanted, StringComparison.OrdinalIgnoreCase));
                };
                all = all.Where(item => or ? conditions.Any(c => match(item, c)) : conditions.All(c => match(item, c))).ToList();
            }
            int start = Convert.ToInt32(Get(query, "start") ?? 0.0);
            int limit = Convert.ToInt32(Get(query, "limit") ?? -1.0);
            var page = all.Skip(start).Take(limit < 0 ? int.MaxValue : limit).Cast<object>().ToList();
            return new Dictionary<string, object> { { "list", page }, { "totalItems", (double)all.Count } };
        }

        private static HttpResponse Reply(object id, object result, int code, string message)
        {
            var reply = new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id } };
            if (code == 0)
            {
                reply["result"] = result;
            }
            else
            {
                reply["error"] = new Dictionary<string, object> { { "code", (double)code }, { "message", message } };
            }
            return HttpResponse.Text(200, Json.Write(reply), "application/json-rpc; charset=utf-8");
        }

        private static object Get(Dictionary<string, object> o, string name)
        {
            return o != null && name != null && o.TryGetValue(name, out object v) ? v : null;
        }

        private static string Str(Dictionary<string, object> o, string name)
        {
            return Get(o, name) as string;
        }

        /// <summary>
        /// directory.json: <c>{"publicFoldersPerDomain": true, "domains": {"example.com": {"description": "",
        /// "users": {"login": {"fullName", "description", "isEnabled", "publishInGal", "publicFolderRight",
        /// "emailAddresses": [aliases], "groups": [group names], "companyContact": id, "contact": {card}}},
        /// "groups": {"name": {"description", "emailAddresses"}}, "aliases": {"name": [deliver to]},
        /// "resources": {"name": {"type": "Room"|"Equipment", "description"}},
        /// "mailingLists": {"name": {"description", "members": [addresses]}}, "companyContacts": {"id": {card}}}}}</c>.
        /// A card holds firstName, surName, middleName, titleBefore, titleAfter, nickName, commonName, companyName,
        /// departmentName, profession, birthDay, emailAddresses and phoneNumbers ([{"type", "value"}]), postalAddresses
        /// ([{"street", "locality", "state", "zip", "country"}]) and photo (a file name in photos/).
        /// </summary>
        private sealed class KerioDirectory
        {
            public bool PublicFoldersPerDomain = true;
            public List<DomainData> Domains = new List<DomainData>();

            public DomainData Domain(string id) => Domains.FirstOrDefault(d => Str(d.Info, "id") == id);

            public static KerioDirectory Load(string root)
            {
                var dir = new KerioDirectory();
                string file = Path.Combine(root, "directory.json");
                var json = File.Exists(file) ? Json.Parse(File.ReadAllText(file)) as Dictionary<string, object> : null;
                if (Get(json, "publicFoldersPerDomain") is bool perDomain)
                {
                    dir.PublicFoldersPerDomain = perDomain;
                }
                var domains = Get(json, "domains") as Dictionary<string, object> ?? new Dictionary<string, object>();
                foreach (var d in domains)
                {
                    dir.Domains.Add(new DomainData(d.Key, d.Value as Dictionary<string, object> ?? new Dictionary<string, object>()));
                }
                if (Directory.Exists(root))
                {
                    foreach (string mailbox in Directory.GetDirectories(root).Select(Path.GetFileName).Where(n => n.Contains("@")))
                    {
                        string domainName = mailbox.Substring(mailbox.IndexOf('@') + 1);
                        var domain = dir.Domains.FirstOrDefault(x => Str(x.Info, "name").Equals(domainName, StringComparison.OrdinalIgnoreCase));
                        if (domain == null)
                        {
                            dir.Domains.Add(domain = new DomainData(domainName, new Dictionary<string, object>()));
                        }
                        domain.AddUser(mailbox.Substring(0, mailbox.IndexOf('@')), new Dictionary<string, object>());
                    }
                }
                return dir;
            }
        }

        private sealed class MailingList
        {
            public Dictionary<string, object> Info;
            public List<Dictionary<string, object>> Members = new List<Dictionary<string, object>>();
        }

        private sealed class DomainData
        {
            private readonly string m_name;

            public Dictionary<string, object> Info;
            public List<Dictionary<string, object>> Users = new List<Dictionary<string, object>>();
            public List<Dictionary<string, object>> PersonalContacts = new List<Dictionary<string, object>>();
            public List<Dictionary<string, object>> Groups = new List<Dictionary<string, object>>();
            public List<Dictionary<string, object>> Aliases = new List<Dictionary<string, object>>();
            public List<Dictionary<string, object>> Resources = new List<Dictionary<string, object>>();
            public List<MailingList> MailingLists = new List<MailingList>();
            public List<Dictionary<string, object>> CompanyContacts = new List<Dictionary<string, object>>();

            public DomainData(string name, Dictionary<string, object> d)
            {
                m_name = name;
                Info = new Dictionary<string, object> { { "id", "domain-" + name }, { "name", name }, { "description", Str(d, "description") ?? "" } };
                foreach (var g in Entries(d, "groups"))
                {
                    Groups.Add(new Dictionary<string, object>
                    {
                        { "id", "group-" + g.Key + "@" + name }, { "name", g.Key }, { "description", Str(g.Value, "description") ?? "" },
                        { "emailAddresses", Get(g.Value, "emailAddresses") as List<object> ?? new List<object>() }
                    });
                }
                foreach (var u in Entries(d, "users"))
                {
                    AddUser(u.Key, u.Value);
                }
                foreach (var a in Get(d, "aliases") as Dictionary<string, object> ?? new Dictionary<string, object>())
                {
                    var targets = a.Value as List<object> ?? new List<object> { a.Value };
                    foreach (string target in targets.OfType<string>())
                    {
                        Aliases.Add(new Dictionary<string, object>
                        {
                            { "id", "alias-" + Aliases.Count + "@" + name }, { "name", a.Key }, { "deliverTo", target }, { "type", "TypeEmailAddress" }, { "description", "" }
                        });
                    }
                }
                foreach (var r in Entries(d, "resources"))
                {
                    Resources.Add(new Dictionary<string, object>
                    {
                        { "id", "resource-" + r.Key + "@" + name }, { "name", r.Key }, { "type", Str(r.Value, "type") ?? "Room" },
                        { "description", Str(r.Value, "description") ?? "" }, { "isEnabled", !(Get(r.Value, "isEnabled") is false) }
                    });
                }
                foreach (var m in Entries(d, "mailingLists"))
                {
                    var list = new MailingList
                    {
                        Info = new Dictionary<string, object> { { "id", "ml-" + m.Key + "@" + name }, { "name", m.Key }, { "description", Str(m.Value, "description") ?? "" } }
                    };
                    foreach (string member in (Get(m.Value, "members") as List<object> ?? new List<object>()).OfType<string>())
                    {
                        string address = member.Contains("@") ? member : member + "@" + name;
                        var user = Users.FirstOrDefault(x => (Str(x, "loginName") + "@" + name).Equals(address, StringComparison.OrdinalIgnoreCase));
                        list.Members.Add(new Dictionary<string, object> { { "emailAddress", address }, { "fullName", user != null ? Str(user, "fullName") : "" } });
                    }
                    MailingLists.Add(list);
                }
                foreach (var c in Entries(d, "companyContacts"))
                {
                    CompanyContacts.Add(Card(c.Key, c.Value));
                }
            }

            /// <summary>Adds a user unless one with the login is there already.</summary>
            public void AddUser(string login, Dictionary<string, object> u)
            {
                if (Users.Any(x => Str(x, "loginName").Equals(login, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                string id = "user-" + login + "@" + m_name;
                string fullName = Str(u, "fullName") ?? login;
                var groupIds = (Get(u, "groups") as List<object> ?? new List<object>()).OfType<string>()
                    .Select(g => Groups.FirstOrDefault(x => Str(x, "name").Equals(g, StringComparison.OrdinalIgnoreCase))).Where(g => g != null).Select(g => Get(g, "id")).ToList();
                Users.Add(new Dictionary<string, object>
                {
                    { "id", id }, { "loginName", login }, { "fullName", fullName }, { "description", Str(u, "description") ?? "" },
                    { "authType", "Internal" }, { "isEnabled", !(Get(u, "isEnabled") is false) }, { "publishInGal", !(Get(u, "publishInGal") is false) },
                    { "effectiveRole", new Dictionary<string, object> { { "publicFolderRight", Get(u, "publicFolderRight") is true } } },
                    { "companyContactId", Str(u, "companyContact") ?? "" }, { "groups", groupIds },
                    { "emailAddresses", Get(u, "emailAddresses") as List<object> ?? new List<object>() }
                });
                var contact = Card("contact-" + login + "@" + m_name, Get(u, "contact") as Dictionary<string, object>
                    ?? new Dictionary<string, object> { { "commonName", fullName }, { "emailAddresses", new List<object> { new Dictionary<string, object> { { "type", "work" }, { "value", login + "@" + m_name } } } } });
                contact["userId"] = id;
                PersonalContacts.Add(contact);
            }

            /// <summary>A contact card as sent: its fields, its id, and the photo file name turned into a download URL.</summary>
            private static Dictionary<string, object> Card(string id, Dictionary<string, object> fields)
            {
                var card = new Dictionary<string, object>(fields ?? new Dictionary<string, object>()) { ["id"] = id };
                string photo = Str(card, "photo");
                card["photo"] = string.IsNullOrEmpty(photo) ? null : new Dictionary<string, object> { { "url", "/admin/api/photo/" + Uri.EscapeDataString(photo) } };
                return card;
            }

            private static IEnumerable<KeyValuePair<string, Dictionary<string, object>>> Entries(Dictionary<string, object> d, string name)
            {
                var entries = Get(d, name) as Dictionary<string, object> ?? new Dictionary<string, object>();
                return entries.Select(e => new KeyValuePair<string, Dictionary<string, object>>(e.Key, e.Value as Dictionary<string, object> ?? new Dictionary<string, object>()));
            }
        }

        /// <summary>Minimal JSON: objects become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, numbers double.</summary>
        private static class Json
        {
            public static object Parse(string text)
            {
                int pos = 0;
                object value = Value(text, ref pos);
                Skip(text, ref pos);
                if (pos != text.Length)
                {
                    throw new FormatException("Unexpected text at " + pos);
                }
                return value;
            }

            public static string Write(object value)
            {
                var sb = new StringBuilder();
                Write(sb, value);
                return sb.ToString();
            }

            private static void Write(StringBuilder sb, object value)
            {
                switch (value)
                {
                    case null: sb.Append("null"); break;
                    case bool b: sb.Append(b ? "true" : "false"); break;
                    case string s:
                        sb.Append('"');
                        foreach (char c in s)
                        {
                            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                            else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                            else sb.Append(c);
                        }
                        sb.Append('"');
                        break;
                    case IDictionary<string, object> o:
                        sb.Append('{');
                        bool first = true;
                        foreach (var kv in o)
                        {
                            sb.Append(first ? "" : ",");
                            first = false;
                            Write(sb, kv.Key);
                            sb.Append(':');
                            Write(sb, kv.Value);
                        }
                        sb.Append('}');
                        break;
                    case IEnumerable a:
                        sb.Append('[');
                        bool firstItem = true;
                        foreach (object item in a)
                        {
                            sb.Append(firstItem ? "" : ",");
                            firstItem = false;
                            Write(sb, item);
                        }
                        sb.Append(']');
                        break;
                    default: sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); break;
                }
            }

            private static void Skip(string t, ref int pos)
            {
                while (pos < t.Length && char.IsWhiteSpace(t[pos]))
                {
                    pos++;
                }
            }

            private static object Value(string t, ref int pos)
            {
                Skip(t, ref pos);
                if (pos >= t.Length)
                {
                    throw new FormatException("Unexpected end");
                }
                char c = t[pos];
                if (c == '{')
                {
                    var o = new Dictionary<string, object>();
                    pos++;
                    Skip(t, ref pos);
                    if (pos < t.Length && t[pos] == '}')
                    {
                        pos++;
                        return o;
                    }
                    while (true)
                    {
                        Skip(t, ref pos);
                        string key = Value(t, ref pos) as string ?? throw new FormatException("Key expected at " + pos);
                        Expect(t, ref pos, ':');
                        o[key] = Value(t, ref pos);
                        Skip(t, ref pos);
                        if (pos < t.Length && t[pos] == ',')
                        {
                            pos++;
                            continue;
                        }
                        Expect(t, ref pos, '}');
                        return o;
                    }
                }
                if (c == '[')
                {
                    var a = new List<object>();
                    pos++;
                    Skip(t, ref pos);
                    if (pos < t.Length && t[pos] == ']')
                    {
                        pos++;
                        return a;
                    }
                    while (true)
                    {
                        a.Add(Value(t, ref pos));
                        Skip(t, ref pos);
                        if (pos < t.Length && t[pos] == ',')
                        {
                            pos++;
                            continue;
                        }
                        Expect(t, ref pos, ']');
                        return a;
                    }
                }
                if (c == '"')
                {
                    var sb = new StringBuilder();
                    pos++;
                    while (pos < t.Length && t[pos] != '"')
                    {
                        if (t[pos] == '\\' && pos + 1 < t.Length)
                        {
                            char e = t[++pos];
                            switch (e)
                            {
                                case 'n': sb.Append('\n'); break;
                                case 'r': sb.Append('\r'); break;
                                case 't': sb.Append('\t'); break;
                                case 'b': sb.Append('\b'); break;
                                case 'f': sb.Append('\f'); break;
                                case 'u': sb.Append((char)Convert.ToInt32(t.Substring(pos + 1, 4), 16)); pos += 4; break;
                                // An escape letter not handled above is kept as the bare letter.
                                // That gives the right result for \", \\ and \/, but it also
                                // accepts escapes such as \x, which JSON does not allow.
                                default: sb.Append(e); break;
                            }
                        }
                        else
                        {
                            sb.Append(t[pos]);
                        }
                        pos++;
                    }
                    Expect(t, ref pos, '"');
                    return sb.ToString();
                }
                foreach (var literal in new[] { new KeyValuePair<string, object>("true", true), new KeyValuePair<string, object>("false", false), new KeyValuePair<string, object>("null", null) })
                {
                    if (string.CompareOrdinal(t, pos, literal.Key, 0, literal.Key.Length) == 0)
                    {
                        pos += literal.Key.Length;
                        return literal.Value;
                    }
                }
                int start = pos;
                // Any run of sign, digit, point and exponent characters goes to double.Parse, so a
                // leading '+' or leading zeros, as in "+01", read as 1 here, though JSON forbids
                // both. A run that double.Parse rejects, such as "1.2.3", throws a
                // FormatException, which HandleRpc answers with -32700.
                while (pos < t.Length && "+-0123456789.eE".IndexOf(t[pos]) >= 0)
                {
                    pos++;
                }
                if (start == pos)
                {
                    throw new FormatException("Unexpected '" + c + "' at " + pos);
                }
                return double.Parse(t.Substring(start, pos - start), CultureInfo.InvariantCulture);
            }

            private static void Expect(string t, ref int pos, char c)
            {
                Skip(t, ref pos);
                if (pos >= t.Length || t[pos] != c)
                {
                    throw new FormatException("'" + c + "' expected at " + pos);
                }
                pos++;
            }
        }
    }
}
