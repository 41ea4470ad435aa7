/*
 * Wraps a Microsoft Graph client, authenticated with an Azure.Identity client secret credential,
 * and turns directory queries into the migrator's item types. Each public list method starts an
 * async Graph request and feeds every result through a PageIterator callback that appends to a
 * local list. It then blocks on the task and returns the list. The callbacks always return true,
 * so paging continues to the last page. Users become MigratedUser entries carrying their mail and
 * other mail addresses, mail-enabled non-Unified groups become MigratedMailingList entries, and
 * domains become MigratedDomain entries named by id. The authority host and Graph URL come from
 * MigratorSettings and are read when a credential or client is built.
 */
using Azure.Identity;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Zaltavex.ExchangeMigratorJournal.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zaltavex.ExchangeMigratorLib.GraphService
{
    public class GraphAccess
    {
        private readonly ClientSecretCredential m_authProvider;
        private GraphServiceClient m_client;
        private Helper m_log = new Helper("GraphClient");

        /// <summary>
        /// Argument order differs here: this constructor takes client id, secret, tenant, while
        /// Credential takes tenant first. Building through Credential keeps the authority host and
        /// discovery setting the same as elsewhere.
        /// </summary>
        public GraphAccess(string clientId, string clientSecret, string tenant)
            : this(Credential(tenant, clientId, clientSecret))
        {
        }

        public GraphAccess(ClientSecretCredential authProvider)
        {
            m_authProvider = authProvider;
            // a managed handler: the Graph client's default on .NET Framework (WinHttpHandler) does not run on Mono
            // the token goes only to the hosts named here (the SDK's default list holds the cloud's Graph hosts only)
            string graphUrl = MigratorSettings.Instance.Office365GraphUrl;
            // The same settings URL is both the base URL for requests and the source of the only
            // allowed host, so the host that receives the token and the host requests go to stay
            // in step.
            m_client = new GraphServiceClient(GraphClientFactory.Create(finalHandler: new System.Net.Http.HttpClientHandler()),
                new Microsoft.Graph.Authentication.AzureIdentityAuthenticationProvider(m_authProvider, new[] { new Uri(graphUrl).Host }, null, true), graphUrl);
        }

        /// <summary>True when the sign-in authority is the cloud's own (MSAL's instance discovery only knows the cloud's hosts).</summary>
        public static bool IsDefaultAuthority
        {
            // Compares the host only, so the scheme, path or a trailing slash in the setting do
            // not matter; any other host gives false.
            get { return new Uri(MigratorSettings.Instance.Office365AuthorityHost).Host == "login.microsoftonline.com"; }
        }

        /// <summary>The client-secret credential against the sign-in authority of the settings.</summary>
        public static ClientSecretCredential Credential(string tenant, string clientId, string clientSecret)
        {
            // DisableInstanceDiscovery is the inverse of IsDefaultAuthority, matching the
            // WithInstanceDiscovery flag that AuthenticationProvider sets on its MSAL client.
            return new ClientSecretCredential(tenant, clientId, clientSecret, new ClientSecretCredentialOptions
            {
                AuthorityHost = new Uri(MigratorSettings.Instance.Office365AuthorityHost),
                DisableInstanceDiscovery = !IsDefaultAuthority
            });
        }

        public List<MigratedItem> GetUserAccounts()
        {
            m_log.WriteLog(LogLevel.DEBUG, "Getting user accounts");
            // A null filter leaves $filter unset, so every user in the directory is listed.
            return GetUserAccountsImpl(null);
        }

        public List<MigratedItem> GetUserAccounts(string filter)
        {
            m_log.WriteLog(LogLevel.DEBUG, "Getting user accounts with filter: " + filter);
            return GetUserAccountsImpl(filter);
        }

        public List<MigratedItem> GetDistributionGroups()
        {
            m_log.WriteLog(LogLevel.DEBUG, "Getting group accounts");
            return GetDistributionGroupsImpl(null);
        }

        public List<MigratedItem> GetDistributionGroups(string filter)
        {
            m_log.WriteLog(LogLevel.DEBUG, "Getting group accounts with filter: " + filter);
            return GetDistributionGroupsImpl(filter);
        }

        public List<MigratedDomain> GetDomains()
        {
            m_log.WriteLog(LogLevel.INFOMSG, "Getting list of domains");
            List<MigratedDomain> domains = new List<MigratedDomain>();
            // Records each domain's id as its name, with empty remaining fields, and returns true
            // to keep the iterator paging.
            Task getDomainsTask = GetAllDomainsAsync((Domain domain) => {
                m_log.WriteLog(LogLevel.INFO, "Domain " + domain.Id + " found");
                domains.Add(new MigratedDomain(domain.Id, "", new Dictionary<string, string>()));
                return true;
            });
            // Wait rethrows a failed request as an AggregateException, so errors reach the caller
            // as that type; the same holds for the other blocking list methods.
            getDomainsTask.Wait();
            if (!getDomainsTask.IsCompleted)
            { 
                throw new Exception("Failed to get domains list");
            }

            return domains;
        }

        /// <summary>
        /// Throws on any failure to authenticate or query; success only means a small domains
        /// request went through.
        /// </summary>
        public static void VerifyConnection(string clientId, string clientSecret, string tenant)
        {
            GraphAccess graphAccess = new GraphAccess(clientId, clientSecret, tenant);
            Task connectionTask = graphAccess.VerifyConnectionAsync();
            connectionTask.Wait();
            if(!connectionTask.IsCompleted)
            {
                throw new Exception("Failed to test graph connection");
            }
        }

        public List<MigratedItem> GetUserAccountsImpl(string filter)
        {
            List<MigratedItem> accounts = new List<MigratedItem>();

            Task getUsersTask = GetUsersAsync((User user) => {
                // Users without a primary mail address are skipped, since the address list must
                // start with Mail.
                if(string.IsNullOrEmpty(user.Mail))
                {
                    m_log.WriteLog(LogLevel.INFOMSG, "Skipping entry " + user.Id + "(" + user.UserPrincipalName + ") it has no mail property");
                    return true;
                }

                List<string> emails = new List<string>();
                emails.Add(user.Mail);
                // The list is Mail first, then each otherMails entry as given, with nothing
                // removed; e.g. mail a@x with otherMails [a@x] yields [a@x, a@x].
                if (user.OtherMails != null)
                {
                    foreach (var mail in user.OtherMails)
                    {
                        emails.Add(mail);
                    }
                }

                m_log.WriteLog(LogLevel.DEBUG, "Entry " + user.Id + "(" + user.UserPrincipalName + ")");

                // Every Graph user gets authentication mode zero with an empty mode value; the
                // principal name and display name fill the second and fifth arguments.
                MigratedItem account = new MigratedUser(user.Id, user.UserPrincipalName, null, emails, user.DisplayName, string.Empty,
                                       new Dictionary<string, string>())
                { AuthMode = 0, AuthModeValue = string.Empty };

                accounts.Add(account);

                return true; 
            }, filter);

            getUsersTask.Wait();

            if (!getUsersTask.IsCompleted)
            {
                throw new Exception("Failed to get users list");
            }

            return accounts;
        }

        public List<MigratedItem> GetDistributionGroupsImpl(string filter)
        {
            List<MigratedItem> groups = new List<MigratedItem>();

            Task getGroupTask = GetGroupsAsync((Group group) =>
            {
                // A missing MailEnabled counts as false. Only mail-enabled groups whose GroupTypes
                // lacks "Unified" are kept, so security-only groups and Unified groups are
                // dropped.
                if (group.MailEnabled.GetValueOrDefault())
                {
                    string groupName = group.Mail;
                    if (group.GroupTypes == null || !group.GroupTypes.Contains("Unified"))
                    {
                        // The group's mail address fills both the second and third arguments.
                        groups.Add(new MigratedMailingList(group.Id, groupName, groupName, null, new Dictionary<string, string>()));
                    }
                }
                return true;
            }, filter);

            getGroupTask.Wait();

            if (!getGroupTask.IsCompleted)
            {
                throw new Exception("Failed to get groups list");
            }

            return groups;
        }

        private async Task VerifyConnectionAsync()
        {
            // Asks for at most two domain ids; the result is discarded, and only whether the
            // request throws matters.
            await m_client.Domains.GetAsync((config) =>
            {
                config.QueryParameters.Select = new string[] { "id" };
                config.QueryParameters.Top = 2;
            });
        }

        private async Task GetAllDomainsAsync(Func<Domain,bool> collector)
        {
            // Only the id is selected, which is all GetDomains reads.
            DomainCollectionResponse domains = await m_client.Domains.GetAsync((config) =>
            {
                config.QueryParameters.Select = new string[] { "id" };
            });
            var pageIterator = Microsoft.Graph.PageIterator<Domain, DomainCollectionResponse>
                .CreatePageIterator(
                    m_client,
                    domains,
                    collector
                );
            await pageIterator.IterateAsync();
        }

        private async Task GetUsersAsync(Func<User,bool> collector, string filter)
        {
            UserCollectionResponse users = await m_client.Users.GetAsync((config) =>
            {
                // ConsistencyLevel eventual together with $count=true is what Graph requires for
                // advanced queries such as the endsWith filter on mail that
                // GraphFindDomainsAndUsers builds.
                config.Headers.Add("ConsistencyLevel", "eventual");
                config.QueryParameters.Filter = filter;
                config.QueryParameters.Count = true;
                // otherMails is not among the user properties Graph returns by default
                config.QueryParameters.Select = new string[] { "id", "userPrincipalName", "mail", "otherMails", "displayName" };
            });
            var pageIterator = Microsoft.Graph.PageIterator<User, UserCollectionResponse>
                .CreatePageIterator(
                    m_client,
                    users,
                    collector
                );
            await pageIterator.IterateAsync();
        }

        private async Task GetGroupsAsync(Func<Group,bool> collector, string filter)
        {

            // No $select here, so Graph's default group properties are returned;
            // GetDistributionGroupsImpl reads id, mail, mailEnabled and groupTypes from them.
            GroupCollectionResponse groups = await m_client.Groups.GetAsync((config) =>
            {
                config.Headers.Add("ConsistencyLevel", "eventual");
                // The same filter text as for users is applied, so it may only name properties
                // that groups also have, such as mail.
                config.QueryParameters.Filter = filter;
                config.QueryParameters.Count = true;
            });
            var pageIterator = Microsoft.Graph.PageIterator<Group, GroupCollectionResponse>
                .CreatePageIterator(
                    m_client,
                    groups,
                    collector
                );
            // IterateAsync follows each next-page link and calls the collector for every item
            // until it returns false or the pages run out.
            await pageIterator.IterateAsync();
        }
    }
}
