/*
 * Talks to an XML-over-HTTP admin API to read domains, users and groups, change accounts and group
 * members, and rewrite a user's mail filter rules. ConnectAndLogin creates the HttpClient, then
 * authenticates and keeps the returned session id, which InitAdminIq puts on each later request.
 * Most commands follow the same path: build with InitAdminIq, serialize, send through
 * HandleApiRequest, deserialize into an IqResponse, then check with CheckResponse or
 * CheckListResponse before reading Data. Most commands count the data string "1" as success.
 * Dispose logs out while a session is held and then releases the HttpClient.
 */
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.HTTP;
using Zaltavex.ZaltavexUtils.Log;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
    /// <summary>
    /// One instance owns one HttpClient and at most one session id. Every request method reads both
    /// fields, so calls belong between ConnectAndLogin and Dispose.
    /// </summary>
    public class ZaltaVexClient : IDisposable
    {
        /// <summary>
        /// Connect only builds the HttpClient, so an unreachable host first shows up as a failed
        /// Login, which makes this return null. After a failed login, Disconnect disposes the
        /// client before null is returned.
        /// </summary>
        public static ZaltaVexClient ConnectAndLogin(LoginCredentials credentials)
        {
            var client = new ZaltaVexClient();

            var connected = client.Connect(credentials.HttpUseTls, credentials.Hostname, credentials.HttpPort);
            if (!connected)
            {
                return null;
            }

            var loggedIn = client.Login(credentials.Username, credentials.Password);
            if (!loggedIn)
            {
                client.Disconnect();
                return null;
            }

            return client;
        }

        /// <summary>
        /// Sent with type "set". Returns true only when the reply passes CheckResponse and its data
        /// is exactly "1"; the &amp;&amp; stops before Data is read when the check fails. There is
        /// no try block, so transport and XML errors reach the caller.
        /// </summary>
        public bool CreateAccount(CreateAccountRequest request)
        {
            var iq = InitAdminIq("CreateAccount", "set", request);
            var reqStr = iq.Serialize();
            var resStr = HandleApiRequest(m_webAdminClient, reqStr);
            var response = Iq<AdminQueryResult<string>>.Deserialize<IqResponse<AdminQueryResult<string>>>(resStr);

            return CheckResponse(response) && response.QueryOrResult.Data.Equals("1");
        }

        /// <summary>
        /// Set multiple attributes on single object.
        /// </summary>
        /// <param name="account">Account name. For example: user@domain.com, user@localhost or just user.</param>
        /// <param name="propertyList">Attributes to set.</param>
        /// <returns>True if at least one attribute was succesfully changed.</returns>
        public bool SetAccountProperties(string account, Dictionary<string, string> propertyList)
        {
            // The two-argument InitAdminIq sends this with type "get". The result is true only
            // when the reply data is exactly "1". HTTP and XML exceptions are not caught here.
            var iq = InitAdminIq("setaccountproperties", SetPropertyListRequest.Create(account, propertyList));
            var reqStr = iq.Serialize();
            var resStr = HandleApiRequest(m_webAdminClient, reqStr);
            var response = Iq<AdminQueryResult<string>>.Deserialize<IqResponse<AdminQueryResult<string>>>(resStr);
            if (!CheckResponse(response))
            {
                return false;
            }

            return response.QueryOrResult.Data.Equals("1");
        }

        /// <summary>
        /// Obtains multiple object attributes.
        /// </summary>
        /// <param name="account">Account name for which to obtain attributes.</param>
        /// <param name="propertyList">List of property names.</param>
        /// <returns>Attributes.</returns>
        public List<AccountProperty> GetAccountPropertyList(string account, List<string> propertyList)
        {
            // Returns null when the reply carries an error or no data, so callers must tell that
            // apart from an empty list. Exceptions are not caught.
            var iq = InitAdminIq("getaccountproperties", GetPropertyListRequest.Create(account, propertyList));
            var reqStr = iq.Serialize();
            var resStr = HandleApiRequest(m_webAdminClient, reqStr);
            var response = Iq<AdminQueryResult<List<AccountProperty>>>.Deserialize<IqResponse<AdminQueryResult<List<AccountProperty>>>>(resStr);
            if (!CheckResponse(response))
            {
                return null;
            }

            return response.QueryOrResult.Data;
        }

        public bool Login(string username, string password)
        {
            try
            {
                // Built by hand instead of through InitAdminIq, so the request carries no Sid and
                // no Type.
                var request = new IqRequest<AdminQuery<LoginRequest>>
                {
                    Uid = "1",
                    QueryOrResult = new AdminQuery<LoginRequest>(),
                    Format = "text/xml",
                };

                request.QueryOrResult.CommandName = "authenticate";
                request.QueryOrResult.CommandParams = new LoginRequest
                {
                    AuthType = "0",
                    Email = username,
                    Password = password,
                };

                var reqStr = request.Serialize();
                var resStr = HandleApiRequest(m_webAdminClient, reqStr);

                var response = Iq<AdminQueryResult<string>>.Deserialize<IqResponse<AdminQueryResult<string>>>(resStr);
                if (!CheckResponse(response))
                {
                    return false;
                }

                // Only a data value of exactly "1" counts as logged in. The session id comes from
                // the sid attribute on the reply root. On failure, any earlier m_sid stays as it
                // was.
                var loggedIn = response.QueryOrResult.Data.Equals("1");

                if (loggedIn)
                {
                    m_sid = response.Sid;
                }

                return loggedIn;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.Error, "Login failed. Error: " + e.Message);
                return false;
            }
        }

        public bool GetUserList(string domain, out List<UserListResult> userList)
        {
            // A null or empty domain is rejected before any request. userList is set to null on
            // this and every other failure path, so callers test the return value first.
            if (string.IsNullOrEmpty(domain))
            {
                userList = null;
                m_log.WriteLog(LogLevel.Error, "Cannot read user list. Domain name not provided");
                return false;
            }

            try
            {
                var request = InitAdminIq("getaccountsinfolist", new UserQuery { Domain = domain });
                var reqStr = request.Serialize();
                var resStr = HandleApiRequest(m_webAdminClient, reqStr);

                // List replies go through CheckListResponse, which checks the envelope error but
                // not an error inside the result.
                var response = Iq<AdminQueryListResult<UserListResult>>.Deserialize<IqResponse<AdminQueryListResult<UserListResult>>>(resStr);
                if (!CheckListResponse(response))
                {
                    userList = null;
                    return false;
                }

                userList = response.QueryOrResult.Data;
                return true;
            }
            catch (Exception e)
            {
                userList = null;
                m_log.WriteLog(LogLevel.Error, "Failed to read users from domain " + domain + ". Error: " + e.Message);
                return false;
            }
        }

        public bool GetDomainList(out List<DomainListResult> domainList)
        {
            try
            {
                // The ItemQuery is sent with none of its fields set.
                var request = InitAdminIq("getdomainsinfolist", new ItemQuery());
                var reqStr = request.Serialize();
                var resStr = HandleApiRequest(m_webAdminClient, reqStr);

                var response = Iq<AdminQueryListResult<DomainListResult>>.Deserialize<IqResponse<AdminQueryListResult<DomainListResult>>>(resStr);
                if (!CheckListResponse(response))
                {
                    domainList = null;
                    return false;
                }

                domainList = response.QueryOrResult.Data;
                return true;
            }
            catch (Exception e)
            {
                domainList = null;
                m_log.WriteLog(LogLevel.Error, "Failed to read domain list. Error: " + e.Message);
                return false;
            }
        }

        public List<string> GetGroupMemberList(string groupAddress)
        {
            try
            {
                // The group address is sent with offset "0" and a name mask of "*". Only the Name
                // of each returned member is kept, in reply order.
                var filter = new ItemQuery
                {
                    AccountName = groupAddress,
                    Offset = "0",
                    Mask = new ItemQuery.Filter
                    {
                        Name = "*",
                    },
                };
                var request = InitAdminIq("GetAccountMemberInfoList", filter);
                var reqStr = request.Serialize();
                var resStr = HandleApiRequest(m_webAdminClient, reqStr);

                var response = Iq<AdminQueryListResult<MemberListResult>>.Deserialize<IqResponse<AdminQueryListResult<MemberListResult>>>(resStr);
                // Null means failure. An empty list means the reply held data with no members.
                if (!CheckListResponse(response))
                {
                    return null;
                }

                var addressList = new List<string>();
                foreach (var item in response.QueryOrResult.Data)
                {
                    addressList.Add(item.Name);
                }
                return addressList;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.Error, "Failed to read group " + groupAddress + " member list. Error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Add or remove members from group
        /// </summary>
        /// <param name="groupAddress">Group address</param>
        /// <param name="memberList">List of member addresses</param>
        /// <param name="add">True if adding, False when deleting</param>
        public bool ChangeGroupMembers(string groupAddress, List<string> memberList, bool add)
        {
            try
            {
                // The add flag only picks the command name; both commands are sent with type "set"
                // and the same member envelope. Each address becomes one Member entry in the order
                // given. An empty memberList sends an empty envelope; a null one throws inside the
                // try and yields false.
                var request = InitAdminIq(add ? "addaccountmembers" : "deleteaccountmembers", "set", new MemberListQuery
                {
                    AccountName = groupAddress,
                    Envelope = new MemberListQuery.MemberListEnvelope
                    {
                        MemberList = new List<MemberListQuery.Member>(),
                    },
                });
                foreach (var item in memberList)
                {
                    request.QueryOrResult.CommandParams.Envelope.MemberList.Add(new MemberListQuery.Member
                    {
                        Name = item,
                    });
                }

                var reqStr = request.Serialize();
                var resStr = HandleApiRequest(m_webAdminClient, reqStr);

                var response = Iq<AdminQueryResult<string>>.Deserialize<IqResponse<AdminQueryResult<string>>>(resStr);

                return CheckResponse(response) && response.QueryOrResult.Data.Equals("1");
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.Error, $"Failed to {(add ? "add" : "delete")} members. Group: {groupAddress}. Error: {e.Message}");
                return false;
            }
        }

        public void UpdateContentFilter(MigratedUser user)
        {
            // Nothing is sent when the user, its filter or its target address is missing. The ?.
            // keeps the log call from throwing on a null user.
            if (user == null || user.ContentFilter == null || string.IsNullOrEmpty(user.TargetAddress))
            {
                m_log.WriteLog(LogLevel.Debug, "Nothing to update in user " + user?.TargetAddress + " content filter.");
                return;
            }

            // All existing rules are removed before any converted rule is added, so the account
            // ends up holding only what this loop adds. Failed deletes and adds are only logged,
            // while request exceptions are not caught and stop the update.
            DeleteAllFilterRules(user.TargetAddress);

            foreach (var filter in user.ContentFilter.FilterList)
            {
                var rule = ConvertFilterToNewApiRule(filter, user.TargetAddress);
                if (rule == null)
                {
                    continue;
                }

                AddRule(rule, user.TargetAddress);
            }
        }

        /// <summary>
        /// Ends the session and releases the HttpClient through Disconnect, which sets the order of
        /// these steps.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Success means CheckResponse passes and the data is "1". The outcome is only logged, so
        /// UpdateContentFilter goes on after a failed rule.
        /// </summary>
        private void AddRule(RuleSettings rule, string username)
        {
            var request = new AddRuleRequest(username, rule);
            var iq = InitAdminIq("addrule", request);
            var reqStr = iq.Serialize();
            var resStr = HandleApiRequest(m_webAdminClient, reqStr);
            var response = Iq<AdminQueryResult<string>>.Deserialize<IqResponse<AdminQueryResult<string>>>(resStr);
            var success = CheckResponse(response) ? response.QueryOrResult.Data.Equals("1") : false;

            if (!success)
            {
                m_log.WriteLog(LogLevel.Error, "Failed to add user " + username + " filter rule " + rule.Title);
            }
            else
            {
                m_log.WriteLog(LogLevel.Debug, "Added " + username + " filter rule " + rule.Title);
            }
        }

        /// <summary>
        /// The rule is identified by the numeric RuleId from getrulesinfolist. A failed delete is
        /// logged and not retried.
        /// </summary>
        private void DeleteRule(string username, int ruleId)
        {
            var request = new EditRuleRequest(username, ruleId);
            var iq = InitAdminIq("deleterule", request);
            var reqStr = iq.Serialize();
            var resStr = HandleApiRequest(m_webAdminClient, reqStr);
            var response = Iq<AdminQueryResult<string>>.Deserialize<IqResponse<AdminQueryResult<string>>>(resStr);
            var success = CheckResponse(response) ? response.QueryOrResult.Data.Equals("1") : false;

            if (!success)
            {
                m_log.WriteLog(LogLevel.Error, $"Failed to delete user {username} filter rule {ruleId}");
            }
            else
            {
                m_log.WriteLog(LogLevel.Debug, $"Deleted {username} filter rule {ruleId}");
            }
        }

        /// <summary>
        /// Returns without deleting anything when the list request fails or the reply has no
        /// ItemList. Otherwise each listed rule gets its own deleterule request, one after another.
        /// </summary>
        private void DeleteAllFilterRules(string username)
        {
            var request = new GetRulesInfoList(username);
            var iq = InitAdminIq("getrulesinfolist", request);
            var reqStr = iq.Serialize();
            var resStr = HandleApiRequest(m_webAdminClient, reqStr);
            var response = Iq<AdminQueryResult<RulesInfoListResult>>.Deserialize<IqResponse<AdminQueryResult<RulesInfoListResult>>>(resStr);

            if (!CheckResponse(response) || response.QueryOrResult.Data.ItemList == null)
            {
                return;
            }

            foreach (var filter in response.QueryOrResult.Data.ItemList)
            {
                DeleteRule(username, filter.RuleId);
            }
        }

        /// <summary>
        /// The rule takes the filter's Active flag and Title. Actions are appended in a fixed
        /// order: delete, priority, mark seen, stop, forward, move, copy. Zero or empty old fields
        /// add no action, so a filter with none of them set gives a rule with an empty action list.
        /// </summary>
        private RuleSettings ConvertFilterToNewApiRule(ZaltaVexContentFilter.Filter filter, string userName)
        {
            var rule = new RuleSettings(0, filter.Active, filter.Title);

            if (filter.Delete != 0)
            {
                rule.Actions.ItemList.Add(new RuleAction(RuleActionClass.TRuleMessageActionAction)
                {
                    MessageAction = (int)RuleAction.MessageActionType.Delete,
                });
            }

            if (filter.Priority != 0)
            {
                rule.Actions.ItemList.Add(new RuleAction(RuleActionClass.TRulePriorityAction)
                {
                    Priority = filter.Priority,
                });
            }

            // Only bit 1 of Flags (value 2) is read. Example: Flags = 3 gives 3 & 2 = 2, so a seen
            // action is added; Flags = 1 gives 0 and no action is added. Other bits are ignored.
            if ((filter.Flags & (1 << 1)) != 0)
            {
                rule.Actions.ItemList.Add(new RuleAction(RuleActionClass.TRuleSetFlagsAction)
                {
                    Seen = 1,
                });
            }

            if (filter.Stop != 0)
            {
                rule.Actions.ItemList.Add(new RuleAction(RuleActionClass.TRuleStopAction));
            }

            if (!string.IsNullOrEmpty(filter.Forward))
            {
                rule.Actions.ItemList.Add(new RuleAction(RuleActionClass.TRuleForwardToEmailAction)
                {
                    Email = filter.Forward,
                });
            }

            if (!string.IsNullOrEmpty(filter.MoveToFolder))
            {
                rule.Actions.ItemList.Add(new RuleAction(RuleActionClass.TRuleMoveToFolderAction)
                {
                    Folder = filter.MoveToFolder,
                });
            }

            if (!string.IsNullOrEmpty(filter.CopyToFolder))
            {
                rule.Actions.ItemList.Add(new RuleAction(RuleActionClass.TRuleCopyToFolderAction)
                {
                    Folder = filter.CopyToFolder,
                });
            }

            // Conditions are converted one to one and keep their order. Each keeps its own And
            // flag as OperatorAnd.
            foreach (var condition in filter.ConditionList)
            {
                var newCondition = ConditionFactory(condition);
                if (newCondition != null)
                {
                    rule.Conditions.ItemList.Add(newCondition);
                }
                else
                {
                    m_log.WriteLog(LogLevel.Error, $"Failed to bend old API condition to new API condition: {XmlUtils.Serialize(condition, "Condition", true)}");
                }
            }

            return rule;
        }

        /// <summary>
        /// Returns 1 for the six negated contain types and 0 for all others, so negation is stored
        /// apart from the match function. Example: NotEndsWith gives 1 here and EndsWith from
        /// ConvertMatchFunction, which together mean "does not end with".
        /// </summary>
        private int ConvertNot(ZaltaVexContentFilter.ContainType containType)
        {
            switch (containType)
            {
                case ZaltaVexContentFilter.ContainType.IsNot: // is not
                case ZaltaVexContentFilter.ContainType.NotEndsWith: // does not end with
                case ZaltaVexContentFilter.ContainType.NotStartsWith: // does not start with
                case ZaltaVexContentFilter.ContainType.NotInCombinedAddressBooks: // not in combined address books
                case ZaltaVexContentFilter.ContainType.NotMatchesPattern: // does not match pattern
                case ZaltaVexContentFilter.ContainType.NotNameInAddressBook: // not name in address book
                    return 1;
            }

            return 0;
        }

        /// <summary>
        /// Each positive type and its negated twin map to the same match function, and ConvertNot
        /// carries the negation. Any value not listed is logged and treated as Equals, so the
        /// condition is still created.
        /// </summary>
        private RuleCondition.MatchFunctionType ConvertMatchFunction(ZaltaVexContentFilter.ContainType containType)
        {
            switch (containType)
            {
                case ZaltaVexContentFilter.ContainType.Is: // (t)Equals
                case ZaltaVexContentFilter.ContainType.IsNot: // not equals
                    return RuleCondition.MatchFunctionType.Equals;

                case ZaltaVexContentFilter.ContainType.StartsWith:
                case ZaltaVexContentFilter.ContainType.NotStartsWith: // the negation is in LogicalNot (ConvertNot)
                    return RuleCondition.MatchFunctionType.StartWith;

                case ZaltaVexContentFilter.ContainType.EndsWith:
                case ZaltaVexContentFilter.ContainType.NotEndsWith:
                    return RuleCondition.MatchFunctionType.EndsWith;

                case ZaltaVexContentFilter.ContainType.InCombinedAddressBooks: // (v)InCombinedAddressBooks
                case ZaltaVexContentFilter.ContainType.NotInCombinedAddressBooks: // NOT (v)InCombinedAddressBooks
                    return RuleCondition.MatchFunctionType.ValueFromSemicolonSeparatedList;

                case ZaltaVexContentFilter.ContainType.MatchesPattern: // (v)IsPattern
                case ZaltaVexContentFilter.ContainType.NotMatchesPattern: // NOT (v)IsPattern
                    return RuleCondition.MatchFunctionType.MatchesRegex;

                case ZaltaVexContentFilter.ContainType.NameInAddressBook: // (v)IsInFile
                case ZaltaVexContentFilter.ContainType.NotNameInAddressBook: // NOT (v)IsInFile
                    return RuleCondition.MatchFunctionType.ValueFromFileOrPattern;
            }

            m_log.WriteLog(LogLevel.Error, $"Unknown containType={containType}. Defaulting to Equals");
            return RuleCondition.MatchFunctionType.Equals;
        }

        /// <summary>
        /// Maps the old header field to a condition type. Unknown values are logged and mapped to
        /// AllMessagesMatch.
        /// </summary>
        private RuleConditionType ConvertHeaderType(ZaltaVexContentFilter.HeaderType headerType)
        {
            switch (headerType)
            {
                case ZaltaVexContentFilter.HeaderType.From:
                    return RuleConditionType.WhereSenderMatch;

                case ZaltaVexContentFilter.HeaderType.Recipient:
                    return RuleConditionType.WhereRecipientMatch;

                case ZaltaVexContentFilter.HeaderType.Subject:
                    return RuleConditionType.WhereSubjectMatch;

                case ZaltaVexContentFilter.HeaderType.Body:
                    return RuleConditionType.WhereBodyMatch;

                case ZaltaVexContentFilter.HeaderType.Attachment:
                    return RuleConditionType.WhereAttachmentNameMatch;

                case ZaltaVexContentFilter.HeaderType.AnyHeader:
                    return RuleConditionType.WhereAnyHeaderMatch;

                case ZaltaVexContentFilter.HeaderType.Priority:
                    return RuleConditionType.WhereMessagePriorityIs;
            }

            m_log.WriteLog(LogLevel.Error, $"Unknown headerType={headerType}. Defaulting to All Messages Match");
            return RuleConditionType.AllMessagesMatch;
        }

        /// <summary>
        /// HeaderType and ContainType arrive as raw numbers and are cast to the old enums without
        /// range checks. Out-of-range values fall through to the defaults in the converters.
        /// </summary>
        private RuleCondition ConditionFactory(ZaltaVexContentFilter.Condition oldApiCondition)
        {
            // A priority condition carries a number, not a match value. Example: Contain "3"
            // parses to 3, while Contain "high" fails to parse, is logged and becomes
            // PriorityLevel.Normal.
            if ((ZaltaVexContentFilter.HeaderType)oldApiCondition.HeaderType == ZaltaVexContentFilter.HeaderType.Priority)
            {
                var priorityParsed = int.TryParse(oldApiCondition.Contain, out int priority);
                if (!priorityParsed)
                {
                    priority = (int)PriorityLevel.Normal;
                    m_log.WriteLog(LogLevel.Error, $"Priority={oldApiCondition.Contain} not parsed. Defaulting to Normal");
                }

                return new RuleCondition(RuleConditionType.WhereMessagePriorityIs)
                {
                    OperatorAnd = oldApiCondition.And,
                    LogicalNot = ConvertNot((ZaltaVexContentFilter.ContainType)oldApiCondition.ContainType),
                    Priority = priority,
                };
            }
            else
            {
                // Other headers keep the old Contain text as MatchValue and take their match
                // function and negation from the contain type.
                return new RuleCondition(ConvertHeaderType((ZaltaVexContentFilter.HeaderType)oldApiCondition.HeaderType))
                {
                    OperatorAnd = oldApiCondition.And,
                    LogicalNot = ConvertNot((ZaltaVexContentFilter.ContainType)oldApiCondition.ContainType),
                    MatchValue = oldApiCondition.Contain,
                    MatchFunction = (int)ConvertMatchFunction((ZaltaVexContentFilter.ContainType)oldApiCondition.ContainType),
                };
            }
        }

        /// <summary>
        /// The scheme is https when tls is true and http otherwise, followed by host, port and the
        /// fixed /zaltavexapi/ path. The field is passed by ref so ConnectToHttpServer can assign
        /// it.
        /// </summary>
        private bool Connect(bool tls, string host, int port)
        {
            var uri = $"http{(tls ? "s" : "")}://{host}:{port}/zaltavexapi/";
            return ConnectToHttpServer(ref m_webAdminClient, uri, "webadmin");
        }

        /// <summary>
        /// Logout has to run first because it still sends through m_webAdminClient. m_sid is
        /// cleared only by a successful logout, and the client is disposed either way.
        /// </summary>
        private void Disconnect()
        {
            if (!string.IsNullOrEmpty(m_sid))
            {
                Logout();
            }

            // A second call, or a call after a failed Connect, finds no client and only logs.
            if (m_webAdminClient == null)
            {
                m_log.WriteLog(LogLevel.Error, "Cannot disconnect. Connection is not opened");
                return;
            }

            m_log.WriteLog(LogLevel.Debug, $"Disconnected from {m_webAdminClient.BaseAddress}");
            m_webAdminClient.Dispose();
            // Clearing the field lets ConnectToHttpServer accept a new client later.
            m_webAdminClient = null;
        }

        private bool Logout()
        {
            try
            {
                // An empty string is sent as the command parameters, with type "get" and the
                // current session id.
                var request = InitAdminIq("logout", "");
                var reqStr = request.Serialize();
                var resStr = HandleApiRequest(m_webAdminClient, reqStr);

                var response = Iq<AdminQueryResult<string>>.Deserialize<IqResponse<AdminQueryResult<string>>>(resStr);
                var loggedOut = CheckResponse(response) && response.QueryOrResult.Data.Equals("1");

                // When logout fails, m_sid stays set even though Disconnect still disposes the
                // client.
                if (loggedOut)
                {
                    m_sid = null;
                }

                m_log.WriteLog(loggedOut ? LogLevel.Debug : LogLevel.Error, "Logout " + (loggedOut ? "successful" : "failed"));
                return loggedOut;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.Error, "Logout failed. Error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Shortcut for commands sent with type "get".
        /// </summary>
        private IqRequest<AdminQuery<RequestType>> InitAdminIq<RequestType>(string commandName, RequestType request)
        {
            return InitAdminIq(commandName, "get", request);
        }

        /// <summary>
        /// Every request carries Uid "1", Format "text/xml" and the session id as it is at build
        /// time, which is null before Login.
        /// </summary>
        private IqRequest<AdminQuery<RequestType>> InitAdminIq<RequestType>(string commandName, string type, RequestType request)
        {
            return new IqRequest<AdminQuery<RequestType>>
            {
                Uid = "1",
                Sid = m_sid,
                QueryOrResult = new AdminQuery<RequestType>
                {
                    CommandName = commandName,
                    CommandParams = request,
                },
                Format = "text/xml",
                Type = type,
            };
        }

        /// <summary>
        /// Only creates the HttpClient with the base address and the IoTimeout setting in
        /// milliseconds; no network traffic happens here. Refuses when the ref target is already
        /// set, so a live client is never replaced.
        /// </summary>
        private bool ConnectToHttpServer(ref HttpClient client, string uri, string clientName)
        {
            if (client != null)
            {
                m_log.WriteLog(LogLevel.Error, $"Cannot connect to {clientName} {uri}. Client is already connected");
                return false;
            }

            try
            {
                client = new HttpClient
                {
                    BaseAddress = new Uri(uri),
                    Timeout = TimeSpan.FromMilliseconds(MigratorSettings.Instance.IoTimeout),
                };

                m_log.WriteLog(LogLevel.Debug, $"Successfuly connected to {clientName} uri {client.BaseAddress}");
                return true;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.Error, $"Attempt to connect to {clientName} {client?.BaseAddress} failed. Error: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Checks only the envelope ErrorResult, then requires non-null QueryOrResult and Data. An
        /// empty Data list still passes.
        /// </summary>
        private bool CheckListResponse<ResultType>(IqResponse<AdminQueryListResult<ResultType>> response)
        {
            if (!CheckResponseError(response.ErrorResult))
            {
                return false;
            }

            if (response.QueryOrResult == null || response.QueryOrResult.Data == null)
            {
                m_log.WriteLog(LogLevel.Error, $"Missing response");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks both the envelope error and the error carried inside the query result, then
        /// requires non-null Data, so callers can safely call Data.Equals after a true result.
        /// </summary>
        private bool CheckResponse<ResultType>(IqResponse<AdminQueryResult<ResultType>> response) where ResultType : class
        {
            if (!CheckResponseError(response.ErrorResult) ||
                !CheckResponseError(response.QueryOrResult))
            {
                return false;
            }

            if (response.QueryOrResult == null || response.QueryOrResult.Data == null)
            {
                m_log.WriteLog(LogLevel.Error, $"Missing response");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null result and a null Error both count as no error. When an error is present, its Uid
        /// is logged, or "unknown" if the Uid is missing.
        /// </summary>
        private bool CheckResponseError<ResultType>(AdminQueryResult<ResultType> error)
        {
            if (error != null && error.Error != null)
            {
                var errorUid = error.Error.Uid ?? "unknown";
                m_log.WriteLog(LogLevel.Error, "Request failed. Error: " + errorUid);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each call creates a new handler around the shared HttpClient and gives it m_token. The
        /// request accepts any content type and sends the body as text/plain. With the default
        /// empty requestUri it targets the client's base address, and the reply content is read
        /// back as a string.
        /// </summary>
        private string HandleApiRequest(HttpClient client, string requestStr, string requestUri = "")
        {
            var contentHandler = new HttpRequestResponseHandler(client)
            {
                Token = m_token,
            };

            var httpRequest = contentHandler.InitRequest("*/*", requestStr, "text/plain", requestUri);
            return contentHandler.ProcessRequestAndGetResponse(httpRequest, (content) => { return content.ReadAsStringAsync(); } );
        }

        /// <summary>
        /// Private, so instances come only from ConnectAndLogin, which sets up both the connection
        /// and the session.
        /// </summary>
        private ZaltaVexClient() { }

        /// <summary>
        /// Null until Connect succeeds and again after Disconnect.
        /// </summary>
        private HttpClient m_webAdminClient;
        private string m_token;
        private Zaltavex.ZaltavexUtils.Log.Logger.Helper m_log = new Zaltavex.ZaltavexUtils.Log.Logger.Helper("ZaltaVexClient");
        /// <summary>
        /// Session id from a successful Login; null before that and after a successful Logout.
        /// InitAdminIq copies it into each request.
        /// </summary>
        private string m_sid;
    }
}
