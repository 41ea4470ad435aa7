/*
 * JSON-RPC 2.0 request shapes serialized with Newtonsoft.Json. A base request carries the protocol
 * version, a process-wide id and the method name, and a generic subclass adds typed parameters.
 * The remaining classes are parameter shapes for login, domain-scoped paged list queries, the
 * domain list, mailing-list members and a user's contacts.
 */
namespace Zaltavex.ExchangeMigratorLib.KerioConnect.KerioAPI
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>A JSON-RPC 2.0 call without parameters; every call of a process gets its own id.</summary>
    public class Request
    {
        /// <summary>
        /// Shared by every Request in the process. Interlocked.Increment keeps ids unique across
        /// threads; the first request gets 1, and after int.MaxValue the id wraps to int.MinValue.
        /// </summary>
        private static int s_lastId;

        public Request(KerioApi api)
        {
            Id = Interlocked.Increment(ref s_lastId);
        }

        /// <summary>
        /// The Order values fix the key order in the JSON as jsonrpc, id, method and then params.
        /// </summary>
        [JsonProperty("jsonrpc", Order = 0)] public string JsonRpc { get; } = "2.0";
        [JsonProperty("id", Order = 1)] public int Id { get; }
        [JsonProperty("method", Order = 2)] public string Method { get; set; }
    }

    public class RequestWithParams<T> : Request
    {
        public RequestWithParams(KerioApi api, string method, T parameters) : base(api)
        {
            Method = method;
            Params = parameters;
        }

        [JsonProperty("params", Order = 3)] public T Params { get; }
    }

    /// <summary>Session.login parameters.</summary>
    public class LoginParams
    {
        [JsonProperty("userName")] public string UserName { get; set; }
        [JsonProperty("password")] public string Password { get; set; }
        [JsonProperty("application")] public ApiApplication Application { get; set; } = new ApiApplication();
    }

    public class ApiApplication
    {
        [JsonProperty("name")] public string Name { get; set; } = "Exchange Migrator";
        [JsonProperty("vendor")] public string Vendor { get; set; } = "Zaltavex";
        [JsonProperty("version")] public string Version { get; set; } = "1.0";
    }

    public class QueryCondition
    {
        [JsonProperty("fieldName")] public string FieldName { get; set; }
        [JsonProperty("comparator")] public string Comparator { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
    }

    /// <summary>A list query: items start..start+limit (limit -1 = all) matching the conditions.</summary>
    public class SearchQuery
    {
        [JsonProperty("start")] public int Start { get; set; }
        /// <summary>
        /// The default of -1 asks for all items; Combining "And" joins the conditions, and the list
        /// starts empty.
        /// </summary>
        [JsonProperty("limit")] public int Limit { get; set; } = -1;
        [JsonProperty("combining")] public string Combining { get; set; } = "And";
        [JsonProperty("conditions")] public List<QueryCondition> Conditions { get; set; } = new List<QueryCondition>();
    }

    /// <summary>Parameters of the domain-scoped list methods (Users.get, Groups.get, Aliases.get, ...).</summary>
    public class GetItemsParams
    {
        /// <summary>
        /// Example: ("d1", 0, 50) serializes to
        /// {"query":{"start":0,"limit":50,"combining":"And","conditions":[]},"domainId":"d1"}.
        /// </summary>
        public GetItemsParams(string domainId, int start, int limit)
        {
            DomainId = domainId;
            Query = new SearchQuery { Start = start, Limit = limit };
        }

        [JsonProperty("query")] public SearchQuery Query { get; }
        [JsonProperty("domainId")] public string DomainId { get; }
    }

    public class GetDomainsParams
    {
        /// <summary>
        /// The default query has start 0, limit -1 and no conditions, which asks for every domain.
        /// </summary>
        [JsonProperty("query")] public SearchQuery Query { get; } = new SearchQuery();
    }

    public class GetMailingListUsers
    {
        public GetMailingListUsers(string mlId)
        {
            MlId = mlId;
        }

        [JsonProperty("mlId")] public string MlId { get; }
    }

    public class GetUserContactParams
    {
        public GetUserContactParams(string userId)
        {
            // The list always holds exactly the one given id.
            UserIds = new List<string> { userId };
        }

        [JsonProperty("userIds")] public List<string> UserIds { get; }
    }
}
