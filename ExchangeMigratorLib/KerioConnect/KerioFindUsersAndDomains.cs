/*
 * Collects the migration scope of a Kerio Connect server over its Admin API and writes it into the
 * shared MigratorSettings.Instance collections. DoOperation opens one session, reads the
 * public-folders-per-domain flag once, then hands each domain that passes the request filter to
 * ProcessDomain. The session is closed in a finally block. For each domain, ProcessDomain pages
 * through every user to record GAL members and the public folder admin, then adds users, groups,
 * static routes, resources and mailing lists. Every item goes through Add, which applies the
 * requested local parts and drops addresses that are already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Items.Enums;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Database;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.KerioConnect
{
    /// <summary>
    /// Finds the domains, users, groups, aliases (static routes), resources and mailing lists of a Kerio Connect server
    /// over its Admin API and puts them into MigratorSettings.FoundDomains; also fills MailingListMemberList,
    /// KerioGalMembers (users published in the GAL) and KerioPublicFolderAdminList (a user with the public folder right
    /// per domain, or one for the whole server when public folders are not per domain). Restricted to the users given
    /// as user@domain, when any are.
    /// </summary>
    public class KerioFindUsersAndDomains : AsyncUserOperationBase
    {
        /// <summary>
        /// Session opened by DoOperation and used by ProcessDomain; it is only valid during one
        /// DoOperation run, because the finally block logs it out.
        /// </summary>
        private KerioApi m_api;
        /// <summary>
        /// Read once per run. When false, only the first qualifying user on the whole server
        /// becomes the public folder admin.
        /// </summary>
        private bool m_publicFoldersPerDomain;

        public KerioFindUsersAndDomains(List<string> userList) : base(userList)
        {
            m_log = new Logger.Helper("KerioFindUsersAndDomains");
        }

        protected override void DoOperation()
        {
            // On failure the reason goes to m_errors and the log, and nothing else runs; there is
            // no session, so Logout is not called.
            m_api = KerioUserProvider.Connect(out string error);
            if (m_api == null)
            {
                m_errors.Add(error);
                m_log.WriteLog(LogLevel.Error, error);
                return;
            }
            try
            {
                // Read before any domain is processed, because the admin rule in ProcessDomain
                // needs it for every domain.
                m_publicFoldersPerDomain = m_api.GetPublicFoldersPerDomain();
                m_api.GetDomains(out var domains);
                if (domains == null)
                {
                    m_errors.Add("Unable to read the domains of the Kerio server");
                    return;
                }
                m_log.WriteLog(LogLevel.Info, $"There are {domains.ItemList.Count} domains in Kerio Connect");
                foreach (var domain in domains.ItemList)
                {
                    // A null request list means every domain is processed; otherwise only domains
                    // that are keys of it are processed.
                    if (m_requestedDomainsAndItemsList != null && !m_requestedDomainsAndItemsList.ContainsKey(domain.Name))
                    {
                        m_log.WriteLog(LogLevel.Debug, $"Skipped {domain.Name} domain");
                        continue;
                    }
                    ProcessDomain(domain);
                }
            }
            finally
            {
                // Runs even when a domain throws, so the session is always closed; the exception
                // still propagates to the caller.
                m_api.Logout();
            }
        }

        private void ProcessDomain(KerioAPI.DomainResult domain)
        {
            var settings = MigratorSettings.Instance;
            // An existing entry is reused, so new items join it and Add's duplicate check also
            // covers what is already there.
            if (!settings.FoundDomains.TryGetValue(domain.Name, out MigratedDomain migratedDomain))
            {
                m_log.WriteLog(LogLevel.Info, $"Found {domain.Name} domain");
                migratedDomain = new MigratedDomain(domain.Name, domain.Description ?? string.Empty, new Dictionary<string, string> { { "kerio_id", domain.Id } });
                settings.FoundDomains.Add(domain.Name, migratedDomain);
            }
            List<string> requested = null;
            // DoOperation already skipped domains missing from a non-null list, so requested is
            // null here only when no list was given or its entry is null.
            m_requestedDomainsAndItemsList?.TryGetValue(domain.Name, out requested);

            // every user: the GAL and the public folder admin are domain-wide; the users themselves when none are requested
            KerioAPI.GetResultsList<KerioAPI.UserResult> page;
            // GetNextUsers is called again with the same domain id, so the paging position is kept
            // inside m_api; the loop stops at a null or empty page. For example, pages of 3, 2 and
            // 0 users take three calls.
            do
            {
                m_api.GetNextUsers(domain.Id, out page);
                foreach (var user in page?.ItemList ?? new List<KerioAPI.UserResult>())
                {
                    string address = user.LoginName + "@" + domain.Name;
                    // Only enabled users whose PublishInGal parses as true per IsTrue count; the
                    // per-domain set ignores case, so one address differing only in case is stored
                    // once.
                    if (user.IsEnabled && IsTrue(user.PublishInGal))
                    {
                        if (!settings.KerioGalMembers.ContainsKey(domain.Name))
                        {
                            settings.KerioGalMembers.Add(domain.Name, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                        }
                        settings.KerioGalMembers[domain.Name].Add(address);
                    }
                    // The first enabled user with the public folder right wins per domain. When
                    // folders are not per domain, the Count == 0 check allows a single entry for
                    // the server. For example, with the flag false and such users in domains a and
                    // b, only a is recorded.
                    if (user.EffectiveRole != null && user.EffectiveRole.PublicFolderRight && user.IsEnabled &&
                        !settings.KerioPublicFolderAdminList.ContainsKey(domain.Name) && (m_publicFoldersPerDomain || settings.KerioPublicFolderAdminList.Count == 0))
                    {
                        m_log.WriteLog(LogLevel.Info, $"Public folders of {domain.Name} are read as {address}");
                        settings.KerioPublicFolderAdminList.Add(domain.Name, user.LoginName);
                    }
                    // With no request, every user goes to AddUser, which itself drops disabled
                    // accounts.
                    if (requested == null)
                    {
                        AddUser(migratedDomain, user);
                    }
                }
            }
            while (page != null && page.ItemList.Count > 0);

            // Requested users are fetched by login name in one call. A non-null but empty list
            // adds no users, and Add then rejects every item of the domain.
            if (requested != null && requested.Count > 0)
            {
                m_api.GetUsers(domain.Id, requested.Select(login => new SelectedItem(null, login)).ToList(), out var users);
                foreach (var user in users?.ItemList ?? new List<KerioAPI.UserResult>())
                {
                    AddUser(migratedDomain, user);
                }
            }

            m_api.GetGroups(domain.Id, out var groups);
            foreach (var group in groups?.ItemList ?? new List<KerioAPI.GroupResult>())
            {
                var aliases = KerioUserProvider.GroupAddresses(group, domain.Name);
                // The group's first address becomes its source address, so Add filters groups by
                // that address's local part.
                Add(migratedDomain, requested, new MigratedGroup(aliases[0], null, aliases, group.Name, group.Description, Properties(group.Id)));
            }

            m_api.GetStaticRoutes(domain.Id, out var routes);
            foreach (var route in (routes?.ItemList ?? new List<KerioAPI.StaticRouteResult>()).Where(r => r.Name.IndexOfAny(new[] { '*', '?' }) < 0).GroupBy(r => r.Name))
            {
                string address = route.Key.Contains("@") ? route.Key : route.Key + "@" + domain.Name;
                string deliverTo = string.Join(";", route.Select(r => r.DeliverTo.Contains("@") ? r.DeliverTo : r.DeliverTo + "@" + domain.Name));
                Add(migratedDomain, requested, new MigratedStaticRoute(address, address, null, deliverTo, route.Key, Properties(route.First().Id)));
            }

            m_api.GetResources(domain.Id, out var resources);
            foreach (var resource in resources?.ItemList ?? new List<KerioAPI.ResourceResult>())
            {
                string address = resource.Name + "@" + domain.Name;
                // Any other type, including null, is treated as a room.
                var type = "Equipment".Equals(resource.Type, StringComparison.OrdinalIgnoreCase) ? MigratedItemType.EquipmentResource : MigratedItemType.RoomResource;
                Add(migratedDomain, requested, new MigratedResource(address, address, null, address, type, Properties(resource.Id)) { Name = resource.Name, Description = resource.Description });
            }

            // When users are requested, the names are passed as a selection; null passes none, and
            // Add filters the result again by local part.
            m_api.GetMailingLists(domain.Id, requested?.Select(name => new SelectedItem(null, name)).ToList(), out var mailingLists);
            foreach (var list in mailingLists?.ItemList ?? new List<KerioAPI.MailingListResult>())
            {
                string address = list.Name + "@" + domain.Name;
                m_api.GetMailingListUserList(list.Id, out var listUsers);
                // Blank member addresses are dropped.
                var members = (listUsers?.ItemList ?? new List<KerioAPI.MailingListUserListResult>()).Select(m => m.EmailAddress).Where(m => !string.IsNullOrEmpty(m)).ToList();
                // Stored for every list returned, even one that Add then drops; the indexer
                // replaces any earlier entry for the address.
                settings.MailingListMemberList[address] = members;
                m_log.WriteLog(LogLevel.Debug, $"Mailing list {address} has {members.Count} members");
                Add(migratedDomain, requested, new MigratedMailingList(address, address, address, members, Properties(list.Id)) { Name = list.Name, Description = list.Description });
            }
        }

        private void AddUser(MigratedDomain domain, KerioAPI.UserResult user)
        {
            if (!user.IsEnabled)
            {
                m_log.WriteLog(LogLevel.Info, $"Skipping account {user.LoginName}@{domain.Name}. Account is disabled, so it cannot be migrated");
                return;
            }
            string address = user.LoginName + "@" + domain.Name;
            var emails = new List<string> { address };
            foreach (string email in user.EmailAddresses ?? new List<string>())
            {
                string full = email.Contains("@") ? email : email + "@" + domain.Name;
                if (!emails.Contains(full, StringComparer.OrdinalIgnoreCase))
                {
                    emails.Add(full);
                }
            }
            // No request list is passed, because callers reach here only when nothing is requested
            // or the user was already selected by GetUsers.
            Add(domain, null, new MigratedUser(user.Id, address, null, emails, user.FullName, user.Description, Properties(user.Id))
            {
                CompanyContactId = user.CompanyContactId
            });
        }

        /// <summary>Adds the item unless it is there already or its local part is not among those requested.</summary>
        private void Add(MigratedDomain domain, List<string> requested, MigratedItem item)
        {
            // SourceAddress must contain '@'; otherwise IndexOf returns -1 and Substring throws.
            // Every caller in this class builds addresses with one.
            string localPart = item.SourceAddress.Substring(0, item.SourceAddress.IndexOf('@'));
            // Duplicates are detected by source address, ignoring case, against all items already
            // in the domain.
            if ((requested != null && !requested.Contains(localPart, StringComparer.OrdinalIgnoreCase)) ||
                domain.Items.Exists(i => i.SourceAddress.Equals(item.SourceAddress, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            m_log.WriteLog(LogLevel.Info, $"Found {item.SourceAddress} {item.Type}");
            domain.Items.Add(item);
        }

        /// <summary>
        /// Same "kerio_id" key that ProcessDomain stores on the domain itself.
        /// </summary>
        private static Dictionary<string, string> Properties(string kerioId)
        {
            return new Dictionary<string, string> { { "kerio_id", kerioId } };
        }

        /// <summary>
        /// "true" and "yes" in any case, or exactly "1", are true; null, empty and anything else
        /// are false.
        /// </summary>
        private static bool IsTrue(string value)
        {
            return !string.IsNullOrEmpty(value) && (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1" || value.Equals("yes", StringComparison.OrdinalIgnoreCase));
        }
    }
}
