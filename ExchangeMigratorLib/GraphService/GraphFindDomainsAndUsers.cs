/*
 * Runs as an asynchronous operation that searches the directory and records every user and mailing
 * list it finds under its lowercase domain in MigratorSettings.Instance.FoundDomains. DoOperation
 * lists the domains first, then, for each domain, builds a Graph filter and queries users and then
 * groups with it. The filter is either a domain-suffix match or, when a selection of addresses was
 * given, one mail-equals clause per selected address in that domain. Items go into the shared
 * FoundDomains map, which gains a domain entry on first sight and ignores an item whose source
 * address is already stored there. Errors are collected into m_errors rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Azure.Identity;
using Zaltavex.ExchangeMigratorDefs.Items.Base;

namespace Zaltavex.ExchangeMigratorLib.GraphService
{
    public class GraphFindDomainsAndUsers : AsyncOperationBase
    {
        /// <summary>
        /// Null means every address is searched; a list limits the search to those exact addresses.
        /// </summary>
        private List<string> m_selectedItems = null;
        private ClientSecretCredential m_authProvider;
        private readonly Helper m_log = new Helper("Office365Search");

        public GraphFindDomainsAndUsers(ClientSecretCredential authProvider, List<string> selectedItems = null)
        {
            m_authProvider = authProvider;
            m_selectedItems = selectedItems;
        }

        public GraphFindDomainsAndUsers(string tenant, string clientId, string clientSecret, List<string> selectedItems = null)
        { 
            m_authProvider = GraphAccess.Credential(tenant, clientId, clientSecret);
            m_selectedItems = selectedItems;
        }

        private string getFilter(string domain)
        {
            if (m_selectedItems != null)
            {
                List<string> filtered = new List<string>();
                m_selectedItems.ForEach(address => {
                    // The suffix match is case-sensitive on the literal text, so an address
                    // written in a different letter case than the Graph domain id is not selected.
                    if (address.EndsWith("@" + domain))
                    {
                        filtered.Add("mail eq '" + address.Replace("'", "''") + "'");
                    }
                });
                if (filtered.Any())
                { 
                    return string.Join(" or ", filtered) ?? "";
                }
                // a selection with no user in this domain: the domain is not searched
                return null;
            }
            return "endsWith(mail,'@"+ domain.Replace("'", "''") +"')";
        }

        private void AddItem(string graphDomain, MigratedItem item)
        {
            if (item == null)
            {
                return;
            }
            try
            {
                // The map key is the item's own SourceDomain in lower case.
                string domain = item.SourceDomain.ToLowerInvariant();
                if (string.IsNullOrEmpty(domain))
                {
                    m_log.WriteLog(LogLevel.ERROR, $"Item {item.SourceAddress} has no domain assigned");
                    return;
                }

                if (!MigratorSettings.Instance.FoundDomains.ContainsKey(domain))
                {
                    MigratorSettings.Instance.FoundDomains.Add(domain, new MigratedDomain(domain, "", new Dictionary<string, string>()));
                }

                // An item already stored under this domain with an identical SourceAddress
                // (case-sensitive comparison) is skipped, so repeated searches add no duplicates.
                if (MigratorSettings.Instance.FoundDomains[domain].Items.Exists(existing => existing.SourceAddress.Equals(item.SourceAddress)))
                {
                    return;
                }

                MigratorSettings.Instance.FoundDomains[domain].Items.Add(item);
            }
            catch (Exception x)
            {
                // A failure on one item is logged and swallowed, so the remaining items are still
                // added.
                m_log.WriteLog(LogLevel.ERROR, $"Unable to add item {item.SourceAddress} to domain. Error: {x.Message}");
            }
        }

        /// <summary>
        /// getGraphItems runs synchronously here, so each Graph query completes before the next one
        /// begins.
        /// </summary>
        private void AddAllItems<GraphItemType>(string itemName, string domainName, Func<List<GraphItemType>> getGraphItems) where GraphItemType : MigratedItem
        {
            m_log.WriteLog(LogLevel.DEBUG, "Getting " + itemName);
            List<GraphItemType> graphItems = getGraphItems();
            foreach (GraphItemType item in graphItems)
            {
                AddItem(domainName, item);
            }
        }

        protected override void DoOperation()
        {
            try
            {
                GraphAccess graphAccess = new GraphAccess(m_authProvider);

                m_log.WriteLog(LogLevel.INFOMSG, "Asynchronous Office365 search started");
  
                List<MigratedDomain> domains = graphAccess.GetDomains();

                m_log.WriteLog(LogLevel.INFOMSG, "Domains search in Office365 ended");

                // With no domains found, no user or group search is made and an error is recorded.
                if (!domains.Any())
                {
                    m_errors.Add("Domains not found!");
                    return;
                }

                foreach (MigratedDomain domain in domains)
                {
                    m_log.WriteLog(LogLevel.INFOMSG, "Found domain: " + domain.Name);

                    // A null filter means a selection exists but none of it belongs to this
                    // domain, so both queries are skipped.
                    string filter = getFilter(domain.Name);
                    if (filter != null)
                    {
                        AddAllItems("users", domain.Name, () => graphAccess.GetUserAccounts(filter));
                        AddAllItems("groups", domain.Name, () => graphAccess.GetDistributionGroups(filter));
                    }
                }
            }
            catch (Exception x)
            {
                // Any failure, including one from a single domain's query, ends the whole search;
                // items already added stay in FoundDomains.
                string message = "Parsing Office365 result failed: " + x.ToString();
                m_errors.Add(message);
                m_log.WriteLog(LogLevel.INFOMSG, message);
            }
            m_log.WriteLog(LogLevel.INFOMSG, "Asynchrounous Office365 search ended");
        }
    }
}
