/*
 * Collects directory users and distribution groups into the shared
 * MigratorSettings.Instance.FoundDomains map. DoOperation connects with the stored LDAP settings,
 * lists the domains, and for each domain runs the user and group searches with the same filter
 * through AddAllItems, which passes every result to AddItem. AddItem files an item under its own
 * lowercased SourceDomain, creating the domain entry the first time it is seen and skipping
 * addresses it already holds. Failures are reported through m_errors and the log rather than
 * thrown.
 */
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using System;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.DirectoryService
{
    public class LdapFindUsersAndDomains : AsyncOperationBase
    {
        /// <summary>
        /// LDAP filter handed unchanged to both the user search and the group search.
        /// </summary>
        private readonly string m_ldapQuery;
        private Helper m_log = new Helper("ActiveDirectorySearch");

        public LdapFindUsersAndDomains(string query)
        {
            m_ldapQuery = query;
        }

        /// <summary>
        /// The map key comes from the item's SourceDomain lowercased, so "Corp.Local" and
        /// "corp.local" share one entry; any exception here is logged and swallowed so the caller's
        /// loop goes on with the next item.
        /// </summary>
        private void AddItem(string ldapDomain, MigratedItem item)
        {
            if (item == null) return;

            try
            {
                string itemDomain = item.SourceDomain?.ToLowerInvariant();

                if (string.IsNullOrEmpty(itemDomain))
                {
                    m_log.WriteLog(LogLevel.ERROR, string.Format("Item {0} has no domain assigned", item.SourceAddress));
                    return;
                }

                if (!MigratorSettings.Instance.FoundDomains.ContainsKey(itemDomain))
                {
                    MigratorSettings.Instance.FoundDomains.Add(itemDomain, new MigratedDomain(itemDomain, "", new Dictionary<string, string>()));
                }

                // The duplicate test compares SourceAddress with case-sensitive string equality,
                // so an item whose address is already filed under this domain is not added again.
                if (!MigratorSettings.Instance.FoundDomains[itemDomain].Items.Exists(existing => existing.SourceAddress.Equals(item.SourceAddress)))
                {
                    MigratorSettings.Instance.FoundDomains[itemDomain].Items.Add(item);
                }
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, string.Format("Unable to add item {0} to domain. Error: {1}", item.SourceAddress, e.Message));
            }
        }

        /// <summary>
        /// The lambda is invoked here, so the LDAP query for this item kind runs once per call.
        /// </summary>
        private void AddAllItems<LdapItemType>(string itemName, string domainName, Func<List<LdapItemType>> getLdapItems)
            where LdapItemType : MigratedItem
        {
            m_log.WriteLog(LogLevel.DEBUG, "Getting " + itemName);
            List<LdapItemType> ldapItems = getLdapItems();
            foreach (var item in ldapItems)
            {
                AddItem(domainName, item);
            }
        }

        protected override void DoOperation()
        {
            LdapAccess ldapAccess;
            try
            {
                ldapAccess = new LdapAccess("LDAP://" + MigratorSettings.Instance.LdapLocation,
                        MigratorSettings.Instance.LdapUsername,
                        MigratorSettings.Instance.LdapPassword,
                        MigratorSettings.Instance.LdapAuthenticationTypes);
                m_log.WriteLog(LogLevel.INFO, "Asynchronous AD search started");

                List<MigratedDomain> domains = ldapAccess.GetDomains();
                m_log.WriteLog(LogLevel.INFO, "Domains search in AD ended");
                // With no domains there is nothing to search, so an error is recorded and the user
                // and group searches are skipped.
                if (domains.Count == 0)
                {
                    m_errors.Add("Domains not found!");
                    return;
                }

                foreach (var domain in domains)
                {
                    m_log.WriteLog(LogLevel.INFO, "Found domain: " + domain.Name);
                    AddAllItems("users", domain.Name, () => ldapAccess.GetUserAccounts(m_ldapQuery));

                    AddAllItems("groups", domain.Name, () => ldapAccess.GetDistributionGroups(m_ldapQuery));
                }
            }
            catch (Exception e)
            {
                // Any failure, from connecting or from a query, ends the whole search; the message
                // and stack trace go into m_errors.
                string msg = "Parsing active directory result failed, " + e.Message + ", " + e.StackTrace;
                m_errors.Add(msg);
                m_log.WriteLog(LogLevel.INFO, msg);
            }
            m_log.WriteLog(LogLevel.INFO, "Asynchrounous AD search ended");
        }
    }
}
