// Stand-in for the ZaltaVex server's XML administration API (/zaltavexapi/, "admin:iq:rpc"): own code written from
// the callers in this repository; not the vendor's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace StandInServer.Http
{
    /// <summary>
    /// POST /zaltavexapi/ with <c>&lt;iq sid=".."&gt;&lt;query xmlns="admin:iq:rpc"&gt;&lt;commandname/&gt;&lt;commandparams/&gt;</c>.
    /// <c>authenticate</c> with an administrator's email and password gives the sid every other command needs.
    /// Rules are kept as <c>rules/&lt;id&gt;.xml</c> (the sent &lt;rulesettings&gt;) in the account's folder.
    /// </summary>
    public sealed class AdminApiHandler
    {
        private const string Ns = "admin:iq:rpc";
        private readonly ZaltaVexTarget m_target;
        private readonly HashSet<string> m_sids = new HashSet<string>();

        public AdminApiHandler(ZaltaVexTarget target)
        {
            m_target = target;
        }

        public HttpResponse Handle(HttpRequest request)
        {
            var doc = new XmlDocument();
            try
            {
                doc.LoadXml(request.BodyText);
            }
            catch (XmlException e)
            {
                return HttpResponse.Text(400, e.Message);
            }
            XmlElement iq = doc.DocumentElement;
            XmlNode query = Child(iq, "query");
            string command = Child(query, "commandname")?.InnerText ?? "";
            XmlNode p = Child(query, "commandparams");
            string sid = iq.GetAttribute("sid");
            string reply;
            lock (m_target.Mail)
            {
                reply = Command(command.ToLowerInvariant(), p, ref sid);
            }
            m_target.Log?.Invoke("ADMIN " + command + " -> " + (reply.Length > 80 ? reply.Substring(0, 80) + "..." : reply));
            string sidAttr = string.IsNullOrEmpty(sid) ? "" : " sid=\"" + SecurityElement.Escape(sid) + "\"";
            return HttpResponse.Text(200, "<iq" + sidAttr + "><query xmlns=\"" + Ns + "\">" + reply + "</query></iq>", "text/xml; charset=utf-8");
        }

        private static XmlNode Child(XmlNode node, string name)
        {
            return node?.ChildNodes.Cast<XmlNode>().FirstOrDefault(c => c.NodeType == XmlNodeType.Element && c.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<XmlNode> Children(XmlNode node, string name)
        {
            return node == null ? Enumerable.Empty<XmlNode>() : node.ChildNodes.Cast<XmlNode>().Where(c => c.NodeType == XmlNodeType.Element && c.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private static string Text(XmlNode node, string name) => Child(node, name)?.InnerText ?? "";

        private static string Error(string uid) => "<error uid=\"" + SecurityElement.Escape(uid) + "\"/>";

        private static string Result(string inner) => "<result>" + inner + "</result>";

        private static string E(string s) => SecurityElement.Escape(s ?? "");

        /// <summary>Name/value pairs of an &lt;item&gt;&lt;apiproperty&gt;&lt;propname/&gt;...&lt;propertyval&gt;&lt;val/&gt; list.</summary>
        private static IEnumerable<KeyValuePair<string, string>> Properties(XmlNode list)
        {
            return Children(list, "item").Select(i => new KeyValuePair<string, string>(Text(Child(i, "apiproperty"), "propname").ToLowerInvariant(), Text(Child(i, "propertyval"), "val")));
        }

        private string Command(string command, XmlNode p, ref string sid)
        {
            if (command == "authenticate")
            {
                if (!m_target.IsAdmin(Text(p, "email"), Text(p, "password")))
                {
                    sid = null;
                    return Error("login_invalid");
                }
                sid = "A" + Guid.NewGuid().ToString("N");
                m_sids.Add(sid);
                return Result("1");
            }
            if (string.IsNullOrEmpty(sid) || !m_sids.Contains(sid))
            {
                sid = null;
                return Error("session_invalid");
            }
            switch (command)
            {
                case "logout":
                    m_sids.Remove(sid);
                    return Result("1");
                case "createaccount":
                {
                    string domain = Text(p, "domainstr").ToLowerInvariant();
                    var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var prop in Properties(Child(p, "accountproperties")))
                    {
                        props[prop.Key] = prop.Value;
                    }
                    string alias = props.TryGetValue("u_alias", out string a) ? a : props.TryGetValue("u_mailbox", out a) ? a : "";
                    string address = alias.Contains("@") ? alias : alias + "@" + domain;
                    if (alias.Length == 0 || !m_target.DomainExists(address.Substring(address.IndexOf('@') + 1)))
                    {
                        return Error("account_create");
                    }
                    if (m_target.AccountExists(address))
                    {
                        return Error("account_exists");
                    }
                    m_target.SaveAccount(address, props);
                    return Result("1");
                }
                case "setaccountproperties":
                {
                    string address = Text(p, "accountemail");
                    if (!m_target.AccountExists(address))
                    {
                        return Error("account_missing");
                    }
                    var props = m_target.AccountProps(address);
                    foreach (var prop in Properties(Child(p, "propertyvaluelist")))
                    {
                        props[prop.Key] = prop.Value;
                    }
                    m_target.SaveAccount(address, props);
                    return Result("1");
                }
                case "getaccountproperties":
                {
                    string address = Text(p, "accountemail");
                    if (!m_target.AccountExists(address))
                    {
                        return Error("account_missing");
                    }
                    var props = m_target.AccountProps(address);
                    return string.Concat(Properties(Child(p, "accountpropertylist")).Select(prop => Result(
                        "<apiproperty><propname>" + E(prop.Key) + "</propname></apiproperty><propertyval><val>" + E(props.TryGetValue(prop.Key, out string v) ? v : "") + "</val><classname>TPropertyString</classname></propertyval>")));
                }
                case "getdomainsinfolist":
                {
                    var domains = m_target.Domains();
                    return Result(string.Concat(domains.Select(d => "<item><name>" + E(d) + "</name><domaintype>0</domaintype></item>"))) + "<offset>0</offset><overallcount>" + domains.Count + "</overallcount>";
                }
                case "getaccountsinfolist":
                {
                    string domain = Text(p, "domainstr");
                    var accounts = m_target.DomainExists(domain) ? m_target.Accounts(domain) : new List<string>();
                    return Result(string.Concat(accounts.Select(acc =>
                    {
                        var props = m_target.AccountProps(acc);
                        return "<item><name>" + E(props.TryGetValue("u_name", out string n) ? n : "") + "</name><email>" + E(acc) + "</email><accounttype>" + E(props.TryGetValue("u_type", out string t) ? t : "0")
                            + "</accounttype><accountstate><classname>taccountstate</classname><state>0</state></accountstate></item>";
                    }))) + "<offset>0</offset><overallcount>" + accounts.Count + "</overallcount>";
                }
                case "getaccountmemberinfolist":
                {
                    string address = Text(p, "who");
                    if (!m_target.AccountExists(address))
                    {
                        return Error("account_missing");
                    }
                    var members = m_target.Members(address);
                    return Result(string.Concat(members.Select(m => "<item><val>" + E(m) + "</val></item>"))) + "<offset>0</offset><overallcount>" + members.Count + "</overallcount>";
                }
                case "addaccountmembers":
                case "deleteaccountmembers":
                {
                    string address = Text(p, "accountemail");
                    if (!m_target.AccountExists(address))
                    {
                        return Error("account_missing");
                    }
                    var given = Children(Child(Child(p, "members"), "val"), "item").Select(i => Text(i, "val")).ToList();
                    var members = m_target.Members(address);
                    if (command == "addaccountmembers")
                    {
                        members.AddRange(given);
                    }
                    else
                    {
                        members.RemoveAll(m => given.Contains(m, StringComparer.OrdinalIgnoreCase));
                    }
                    m_target.SetMembers(address, members);
                    return Result("1");
                }
                case "getrulesinfolist":
                case "addrule":
                case "deleterule":
                    return Rules(command, p);
                default:
                    return Error("command_unknown");
            }
        }

        private string Rules(string command, XmlNode p)
        {
            string address = Text(p, "who");
            if (!m_target.AccountExists(address))
            {
                return Error("account_missing");
            }
            string dir = Path.Combine(m_target.AccountDir(address), "rules");
            var ids = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*.xml").Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out int id) ? id : 0).Where(id => id > 0).OrderBy(id => id).ToList()
                : new List<int>();
            switch (command)
            {
                case "getrulesinfolist":
                {
                    var sb = new StringBuilder("<offset>0</offset><overallcount>" + ids.Count + "</overallcount>");
                    foreach (int id in ids)
                    {
                        var rule = new XmlDocument();
                        rule.Load(Path.Combine(dir, id + ".xml"));
                        sb.Append("<item><active>" + E(Text(rule.DocumentElement, "active")) + "</active><title>" + E(Text(rule.DocumentElement, "title")) + "</title><ruleid>" + id + "</ruleid></item>");
                    }
                    return Result(sb.ToString());
                }
                case "deleterule":
                {
                    string file = Path.Combine(dir, (int.TryParse(Text(p, "ruleid"), out int id) ? id : 0) + ".xml");
                    if (!File.Exists(file))
                    {
                        return Error("rule_missing");
                    }
                    File.Delete(file);
                    return Result("1");
                }
                default:
                {
                    XmlNode settings = Child(p, "rulesettings");
                    if (settings == null || Text(settings, "title").Length == 0 && Child(settings, "conditions") == null)
                    {
                        return Error("rule_invalid");
                    }
                    int id = ids.Count == 0 ? 1 : ids.Max() + 1;
                    XmlNode ruleId = Child(settings, "ruleid");
                    if (ruleId != null)
                    {
                        ruleId.InnerText = id.ToString();
                    }
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, id + ".xml"), settings.OuterXml);
                    return Result("1");
                }
            }
        }
    }
}
