// Stand-in for Office 365 as the migration reaches it: the Entra ID sign-in token endpoint (client credentials) and the
// Microsoft Graph v1.0 calls the code makes (/domains, /users, /groups): own code written from the callers in this
// repository; not the vendor's code. The directory is read on every request from <data>/graph/directory.json:
//   { "tenantId": "t-guid", "tokenLifetime": 3600, "pageSize": 100,
//     "applications": [ { "clientId": "c-guid", "secret": "s3cret" } ],
//     "domains": [ { "id": "example.com", "isVerified": true } ],
//     "users":   [ { "id": "u1", "userPrincipalName": "a@example.com", "mail": "a@example.com", "displayName": "A", "otherMails": [] } ],
//     "groups":  [ { "id": "g1", "displayName": "Sales", "mail": "sales@example.com", "mailEnabled": true, "securityEnabled": false, "groupTypes": [] } ] }
// The tenant may be named by tenantId or by any domain id. Objects are served as written (users without $select get
// Graph's default user properties); tokens live in memory until they expire.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace StandInServer.Http
{
    public static class GraphHandler
    {
        private static readonly string[] m_defaultUserProperties = { "businessPhones", "displayName", "givenName", "jobTitle", "mail",
            "mobilePhone", "officeLocation", "preferredLanguage", "surname", "userPrincipalName", "id" };
        private static readonly Dictionary<string, DateTime> m_tokens = new Dictionary<string, DateTime>();
        private static readonly HashSet<int> m_httpsPorts = new HashSet<int>();

        /// <summary>Maps the token endpoint (any /&lt;tenant&gt;/oauth2/v2.0/token) and Graph /v1.0/ on the server.</summary>
        public static void Register(Server server)
        {
            string file = Path.Combine(server.DataDir, "graph", "directory.json");
            server.Http.Map("/", request => Token(request, file, server));
            server.Http.Map("/v1.0/", request => Graph(request, file));
        }

        /// <summary>
        /// Starts an HTTPS listener on 127.0.0.1 (port 0: a free one) that serves the same handlers as the server's HTTP
        /// port, with the certificate (and key) in a PKCS#12 file; returns the port. MSAL and Azure.Identity take only an
        /// https sign-in authority.
        /// </summary>
        public static int ListenHttps(Server server, int port, string pfxFile, string password = "")
        {
            var certificate = new X509Certificate2(pfxFile, password);
            port = server.Listen(port, stream =>
            {
                using (var tls = new SslStream(stream))
                {
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    server.Http.Serve(tls, server.Trace);
                }
            });
            lock (m_httpsPorts)
            {
                m_httpsPorts.Add(port);
            }
            return port;
        }

        // ---- sign-in: POST /<tenant>/oauth2/v2.0/token, grant_type=client_credentials ----

        private static HttpResponse Token(HttpRequest request, string file, Server server)
        {
            string[] parts = request.Path.Trim('/').Split('/');
            if (parts.Length != 4 || parts[1] != "oauth2" || parts[2] != "v2.0" || parts[3] != "token" || request.Method != "POST")
            {
                return HttpResponse.Text(404, "Not found");
            }
            XElement dir = Load(file);
            Dictionary<string, string> form = ParseQuery(request.BodyText);
            string tenant = parts[0];
            string clientId = Get(form, "client_id");
            if (!TenantMatches(dir, tenant))
            {
                return SignInError(400, "invalid_request", 90002, $"Tenant '{tenant}' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud.");
            }
            if (Get(form, "grant_type") != "client_credentials")
            {
                return SignInError(400, "unsupported_grant_type", 70003, "The app requested an unsupported grant type '" + Get(form, "grant_type") + "'.");
            }
            XElement app = Values(dir, "applications").FirstOrDefault(a => string.Equals(Str(a, "clientId"), clientId, StringComparison.OrdinalIgnoreCase));
            if (app == null)
            {
                return SignInError(400, "unauthorized_client", 700016, $"Application with identifier '{clientId}' was not found in the directory '{tenant}'.");
            }
            // Only a client secret is accepted. A certificate credential (client_assertion), which
            // Entra ID also takes for the client-credentials grant, arrives here with no
            // client_secret and so fails as an invalid secret.
            if (string.IsNullOrEmpty(Get(form, "client_secret")) || Get(form, "client_secret") != Str(app, "secret"))
            {
                return SignInError(401, "invalid_client", 7000215, $"Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID, for a secret added to app '{clientId}'.");
            }
            int lifetime = int.TryParse(Str(dir, "tokenLifetime"), out int seconds) ? seconds : 3600;
            // The access token is an opaque random string, not a signed JWT as Entra ID issues, so
            // a caller cannot read claims such as tenant, audience or roles from it.
            string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=') + "." + Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=');
            lock (m_tokens)
            {
                m_tokens[token] = DateTime.UtcNow.AddSeconds(lifetime);
            }
            // The requested scope is only traced, never checked. Entra ID rejects a
            // client-credentials request that names no scope, such as a .default scope.
            server.Trace($"GRAPH token for {clientId} scope {Get(form, "scope")}");
            return Json(200, "{\"token_type\":\"Bearer\",\"expires_in\":" + lifetime + ",\"ext_expires_in\":" + lifetime + ",\"access_token\":" + Quote(token) + "}");
        }

        private static HttpResponse SignInError(int status, string error, int code, string description)
        {
            string trace = Guid.NewGuid().ToString();
            return Json(status, "{\"error\":" + Quote(error) + ",\"error_description\":" + Quote($"AADSTS{code}: {description} Trace ID: {trace} Correlation ID: {Guid.NewGuid()} Timestamp: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z")
                + ",\"error_codes\":[" + code + "],\"timestamp\":" + Quote(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z") + ",\"trace_id\":" + Quote(trace) + "}");
        }

        private static bool TenantMatches(XElement dir, string tenant)
        {
            return string.Equals(Str(dir, "tenantId"), tenant, StringComparison.OrdinalIgnoreCase)
                || Values(dir, "domains").Any(d => string.Equals(Str(d, "id"), tenant, StringComparison.OrdinalIgnoreCase));
        }

        // ---- Graph: GET /v1.0/domains | users | groups with $select, $filter, $top, $count, $skiptoken ----

        private static HttpResponse Graph(HttpRequest request, string file)
        {
            string auth = request.Header("Authorization") ?? "";
            string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
            // Any unexpired token this handler issued passes. Unlike Graph, nothing ties the token
            // to a tenant, an application, an audience or permissions.
            lock (m_tokens)
            {
                if (token.Length == 0)
                {
                    return GraphError(401, "InvalidAuthenticationToken", "Access token is empty.");
                }
                if (!m_tokens.TryGetValue(token, out DateTime expires) || expires < DateTime.UtcNow)
                {
                    return GraphError(401, "InvalidAuthenticationToken", "Lifetime validation failed, the token is expired or invalid.");
                }
            }
            string set = request.Path.Substring("/v1.0/".Length).TrimEnd('/');
            // Only the three collections are served. A single object addressed by id, such as
            // /users/{id}, or any other path gets a 400 here, whereas Graph serves those too.
            if (request.Method != "GET" || (set != "domains" && set != "users" && set != "groups"))
            {
                return GraphError(400, "BadRequest", $"Resource not found for the segment '{set}'.");
            }
            Dictionary<string, string> query = ParseQuery(request.Query);
            bool eventual = string.Equals(request.Header("ConsistencyLevel"), "eventual", StringComparison.OrdinalIgnoreCase);
            bool count = string.Equals(Get(query, "$count"), "true", StringComparison.OrdinalIgnoreCase);
            string filter = Get(query, "$filter");
            bool skipping = Get(query, "$skiptoken") != null;

            List<XElement> items = Values(Load(file), set).ToList();
            if (!string.IsNullOrEmpty(filter))
            {
                if (!skipping && filter.IndexOf("endsWith(", StringComparison.OrdinalIgnoreCase) >= 0 && !(eventual && count))
                {
                    return GraphError(400, "Request_UnsupportedQuery", "Unsupported Query.");
                }
                Func<XElement, bool> match;
                try
                {
                    match = ParseFilter(filter);
                }
                catch (FormatException e)
                {
                    return GraphError(400, "BadRequest", "Invalid filter clause: " + e.Message);
                }
                items = items.Where(match).ToList();
            }
            if (count && !eventual && !skipping && set != "domains")
            {
                return GraphError(400, "Request_BadRequest", "$count is not currently supported without the ConsistencyLevel header set to eventual.");
            }

            // $top is taken as given, with no upper limit. Graph caps it per resource, at 999 for
            // users and groups.
            int pageSize = int.TryParse(Get(query, "$top"), out int top) ? top : int.TryParse(Str(Load(file), "pageSize"), out int size) ? size : 100;
            // Here $skiptoken is a plain item offset: after a first page of 100, the nextLink
            // carries 100. Graph's skip tokens are opaque strings that callers cannot build or
            // interpret.
            int offset = int.TryParse(Get(query, "$skiptoken"), out int skip) ? skip : 0;
            string[] select = Get(query, "$select")?.Split(',').Select(s => s.Trim()).ToArray() ?? (set == "users" ? m_defaultUserProperties : null);

            var body = new StringBuilder("{\"@odata.context\":" + Quote(BaseUrl(request) + "/v1.0/$metadata#" + set));
            if (count)
            {
                body.Append(",\"@odata.count\":").Append(items.Count);
            }
            body.Append(",\"value\":[");
            body.Append(string.Join(",", items.Skip(offset).Take(pageSize).Select(item => WriteObject(item, select))));
            body.Append(']');
            if (offset + pageSize < items.Count)
            {
                string rest = string.Join("&", query.Where(p => p.Key != "$skiptoken").Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
                body.Append(",\"@odata.nextLink\":").Append(Quote(BaseUrl(request) + "/v1.0/" + set + "?" + rest + (rest.Length > 0 ? "&" : "") + "%24skiptoken=" + (offset + pageSize)));
            }
            body.Append('}');
            return Json(200, body.ToString());
        }

        private static HttpResponse GraphError(int status, string code, string message)
        {
            return Json(status, "{\"error\":{\"code\":" + Quote(code) + ",\"message\":" + Quote(message) + ",\"innerError\":{\"date\":"
                + Quote(DateTime.UtcNow.ToString("s")) + ",\"request-id\":" + Quote(Guid.NewGuid().ToString()) + "}}}");
        }

        private static string BaseUrl(HttpRequest request)
        {
            string host = request.Header("Host") ?? "127.0.0.1";
            int colon = host.LastIndexOf(':');
            bool https;
            lock (m_httpsPorts)
            {
                https = colon > 0 && int.TryParse(host.Substring(colon + 1), out int port) && m_httpsPorts.Contains(port);
            }
            return (https ? "https://" : "http://") + host;
        }

        /// <summary>
        /// The OData filter subset the callers send: clauses <c>endsWith(p,'v')</c>, <c>startsWith(p,'v')</c>,
        /// <c>p eq 'v'</c> / <c>p eq true|false</c>, joined by <c>or</c> or <c>and</c> (and binds first). Strings compare case-insensitively.
        /// </summary>
        private static Func<XElement, bool> ParseFilter(string filter)
        {
            var ors = new List<List<Func<XElement, bool>>> { new List<Func<XElement, bool>>() };
            int pos = 0;
            while (true)
            {
                ors.Last().Add(ParseClause(filter, ref pos));
                SkipSpaces(filter, ref pos);
                if (pos >= filter.Length)
                {
                    break;
                }
                string word = ReadWord(filter, ref pos).ToLowerInvariant();
                if (word == "or")
                {
                    ors.Add(new List<Func<XElement, bool>>());
                }
                else if (word != "and")
                {
                    throw new FormatException($"'{word}' at {pos}");
                }
            }
            return item => ors.Any(all => all.All(clause => clause(item)));
        }

        private static Func<XElement, bool> ParseClause(string s, ref int pos)
        {
            SkipSpaces(s, ref pos);
            string word = ReadWord(s, ref pos);
            if (pos < s.Length && s[pos] == '(')
            {
                pos++;
                string property = ReadWord(s, ref pos);
                Expect(s, ref pos, ',');
                string value = ReadString(s, ref pos);
                Expect(s, ref pos, ')');
                switch (word.ToLowerInvariant())
                {
                    case "endswith": return item => Str(item, property)?.EndsWith(value, StringComparison.OrdinalIgnoreCase) == true;
                    case "startswith": return item => Str(item, property)?.StartsWith(value, StringComparison.OrdinalIgnoreCase) == true;
                    default: throw new FormatException("unknown function " + word);
                }
            }
            SkipSpaces(s, ref pos);
            if (!ReadWord(s, ref pos).Equals("eq", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException("only eq is supported, at " + pos);
            }
            SkipSpaces(s, ref pos);
            string expected = pos < s.Length && s[pos] == '\'' ? ReadString(s, ref pos) : ReadWord(s, ref pos);
            return item => string.Equals(Str(item, word), expected, StringComparison.OrdinalIgnoreCase);
        }

        private static void SkipSpaces(string s, ref int pos)
        {
            while (pos < s.Length && s[pos] == ' ')
            {
                pos++;
            }
        }

        private static string ReadWord(string s, ref int pos)
        {
            SkipSpaces(s, ref pos);
            int start = pos;
            while (pos < s.Length && (char.IsLetterOrDigit(s[pos]) || s[pos] == '_' || s[pos] == '.' || s[pos] == '/'))
            {
                pos++;
            }
            if (start == pos)
            {
                throw new FormatException("name expected at " + pos);
            }
            return s.Substring(start, pos - start);
        }

        private static string ReadString(string s, ref int pos)
        {
            Expect(s, ref pos, '\'');
            var value = new StringBuilder();
            while (true)
            {
                if (pos >= s.Length)
                {
                    throw new FormatException("unterminated string");
                }
                if (s[pos] == '\'')
                {
                    if (pos + 1 < s.Length && s[pos + 1] == '\'')
                    {
                        value.Append('\'');
                        pos += 2;
                        continue;
                    }
                    pos++;
                    return value.ToString();
                }
                value.Append(s[pos++]);
            }
        }

        private static void Expect(string s, ref int pos, char c)
        {
            SkipSpaces(s, ref pos);
            if (pos >= s.Length || s[pos] != c)
            {
                throw new FormatException($"'{c}' expected at {pos}");
            }
            pos++;
        }

        // ---- JSON: read with the framework's JSON-to-XML reader, written by hand ----

        private static XElement Load(string file)
        {
            if (!File.Exists(file))
            {
                return new XElement("root", new XAttribute("type", "object"));
            }
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(File.ReadAllBytes(file), XmlDictionaryReaderQuotas.Max))
            {
                return XElement.Load(reader);
            }
        }

        private static string Name(XElement e) => (string)e.Attribute("item") ?? e.Name.LocalName;

        private static XElement Prop(XElement obj, string name) => obj.Elements().FirstOrDefault(e => string.Equals(Name(e), name, StringComparison.OrdinalIgnoreCase));

        private static string Str(XElement obj, string name)
        {
            XElement e = Prop(obj, name);
            return e == null || (string)e.Attribute("type") == "null" ? null : e.Value;
        }

        private static IEnumerable<XElement> Values(XElement obj, string name) => Prop(obj, name)?.Elements() ?? Enumerable.Empty<XElement>();

        private static string WriteObject(XElement obj, string[] select)
        {
            IEnumerable<XElement> props = obj.Elements();
            if (select != null)
            {
                props = select.Select(name => Prop(obj, name) ?? new XElement("x", new XAttribute("item", name), new XAttribute("type", "null")));
            }
            return "{" + string.Join(",", props.Select(p => Quote(select?.FirstOrDefault(n => n.Equals(Name(p), StringComparison.OrdinalIgnoreCase)) ?? Name(p)) + ":" + WriteValue(p))) + "}";
        }

        private static string WriteValue(XElement e)
        {
            switch ((string)e.Attribute("type") ?? "string")
            {
                case "object": return WriteObject(e, null);
                case "array": return "[" + string.Join(",", e.Elements().Select(WriteValue)) + "]";
                case "number": return e.Value;
                case "boolean": return e.Value.ToLowerInvariant();
                case "null": return "null";
                default: return Quote(e.Value);
            }
        }

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.Append('"').ToString();
        }

        private static HttpResponse Json(int status, string body) => HttpResponse.Text(status, body, "application/json; charset=utf-8");

        private static Dictionary<string, string> ParseQuery(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (text ?? "").Split('&').Where(p => p.Length > 0))
            {
                int eq = pair.IndexOf('=');
                string key = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                result[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return result;
        }

        private static string Get(Dictionary<string, string> map, string key) => map.TryGetValue(key, out string value) ? value : null;
    }
}
