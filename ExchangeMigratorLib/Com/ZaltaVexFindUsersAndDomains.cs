/*
 * Gathers domains and accounts from a ZaltaVex source server into MigratorSettings.Instance:
 * domains and their items go into FoundDomains, shared groups go into IwPublicFolderList, and
 * mailing list members go into MailingListMemberList. The constructor turns "user@domain" names
 * into a per-domain filter, and a null filter means every domain and account. DoOperation changes
 * the server's password export policies, calls ProcessDomain for each domain, and restores the
 * policies afterwards. ProcessDomain sets up per-domain state (m_accountApi, m_rcpClient) and
 * reads account properties in bulk, once per account type, passing each account to ProcessAccount.
 * ProcessAccount builds the item through a per-type builder and fills in missing properties
 * through GetValue. When the bulk read comes up short, FindAccountsOneByOne opens the missing
 * accounts one at a time.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Items.Enums;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Groupware;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using RcpClientWrapperImport;
using LogLevel = Zaltavex.ZaltavexUtils.Log.LogLevel;
using System;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.Com
{
    /// <summary>
    /// Runs as an async operation; DoOperation is the entry point, and every other method runs
    /// inside a ProcessDomain call.
    /// </summary>
    public class ZaltaVexFindUsersAndDomains : AsyncOperationBase
    {
        protected Helper m_log = new Helper("ZaltaVexFindUsersAndDomains");
        /// <summary>
        /// Maps a domain name to the local parts requested in it. It stays null when no users were
        /// given, and every method reads null as "all domains, all accounts".
        /// </summary>
        protected Dictionary<string, List<string>> m_requestedDomainsAndItemsList;

        /// <summary>
        /// Per-domain account handle that GetValue and AddProperties use to open single accounts.
        /// It is created at the start of ProcessDomain and set back to null in its finally.
        /// </summary>
        private ZaltaVexAccount m_accountApi;
        /// <summary>
        /// Name of the account GetValue last opened, so repeated lookups for one account open it
        /// only once.
        /// </summary>
        private string m_openedAccount;
        /// <summary>
        /// Remote config connection for the current domain. It may be null when no connection was
        /// made, and callers check for that before reading files.
        /// </summary>
        IRcpClientWrapper8 m_rcpClient;

        public ZaltaVexFindUsersAndDomains(List<string> userList)
        {
            // A null or empty list leaves the filter null, so the operation later processes the
            // whole server.
            if (userList == null || userList.Count == 0)
            {
                return;
            }

            // From here the filter is non-null even if every entry turns out invalid. An empty
            // dictionary then makes DoOperation process no domains at all.
            m_requestedDomainsAndItemsList = new Dictionary<string, List<string>>();

            foreach (var user in userList)
            {
                var parts = user.Split('@');
                if (parts.Length != 2)
                {
                    m_log.WriteLog(LogLevel.Error, $"Invalid username {user}");
                    continue;
                }

                if (!m_requestedDomainsAndItemsList.ContainsKey(parts[1]))
                {
                    m_requestedDomainsAndItemsList.Add(parts[1], new List<string>());
                }

                m_requestedDomainsAndItemsList[parts[1]].Add(parts[0]);
                m_log.WriteLog(LogLevel.Debug, $"Added user {parts[0]} to domain {parts[1]}");
            }
        }

        protected override void DoOperation()
        {
            try
            {
                // One set of source credentials serves the policy calls here and every per-domain
                // and per-account API object created later.
                var credentials = MigratorSettings.Instance.GetZaltaVexSourceLoginCredentials();
                var api = new ZaltaVexApi(credentials);

                // The original policy values are kept in the shared settings so the finally block
                // below can write them back.
                MigratorSettings.Instance.ExportUserPasswordOrig = api.GetProperty("C_Accounts_Policies_Pass_DenyExport");
                MigratorSettings.Instance.ExportAdminPasswordOrig = api.GetProperty("C_Accounts_Policies_Pass_AllowAdminPass");

                // The DenyExport policy is inverted relative to its flag: exporting user passwords
                // writes "0" (do not deny), while AllowAdminPass takes the admin flag directly.
                api.SetProperty("C_Accounts_Policies_Pass_DenyExport", MigratorSettings.Instance.ExportUserPasswords ? "0" : "1");
                api.SetProperty("C_Accounts_Policies_Pass_AllowAdminPass", MigratorSettings.Instance.ExportAdminPasswords ? "1" : "0");

                try
                {
                    // With no filter the full domain list comes from the server. With a filter,
                    // the list starts empty and holds only the requested domain names, which need
                    // not exist on the server; ProcessDomain then fails to open those and logs it.
                    List<string> domainList = m_requestedDomainsAndItemsList == null ? api.GetDomainList() : new List<string>();

                    if (m_requestedDomainsAndItemsList != null)
                    {
                        foreach (var requestedDomain in m_requestedDomainsAndItemsList)
                        {
                            domainList.Add(requestedDomain.Key);
                        }
                    }
                    else
                    {
                        m_log.WriteLog(LogLevel.Info, $"There are {domainList.Count} domains in ZaltaVex Server");
                    }

                    foreach (var domain in domainList)
                    {
                        // Domains run one after another, and each ProcessDomain call catches its
                        // own errors, so one failing domain does not stop the rest.
                        ProcessDomain(domain, credentials);
                    }
                }
                finally
                {
                    // the export policies were changed for the passwords read above: the source gets its own back
                    api.SetProperty("C_Accounts_Policies_Pass_DenyExport", MigratorSettings.Instance.ExportUserPasswordOrig);
                    api.SetProperty("C_Accounts_Policies_Pass_AllowAdminPass", MigratorSettings.Instance.ExportAdminPasswordOrig);
                }
            }
            catch (Exception ex)
            {
                // Reached by failures outside the per-domain handling, such as reading or setting
                // the policies. Nothing is rethrown, so the operation itself ends normally.
                m_log.WriteLog(LogLevel.Error, $"Failed to sync users and from ZaltaVex server. Error: {ex.Message}");
            }
        }

        private void ProcessDomain(string domain, LoginCredentials credentials)
        {
            // The status callback is empty, so this account object reports progress to nobody.
            m_accountApi = new ZaltaVexAccount(credentials, (status, msg) => { });

            // Get config of domain
            m_rcpClient = RcpUtils.InitRcpClient(
                credentials,
                MigratorSettings.Instance.ZaltavexSourceVersion,
                null);

            try
            {

                // With a filter, a domain that has no requested users is skipped before any domain
                // API is opened.
                if (m_requestedDomainsAndItemsList != null)
                {
                    if (!m_requestedDomainsAndItemsList.ContainsKey(domain))
                    {
                        m_log.WriteLog(LogLevel.Debug, $"Skipped {domain} domain");
                        return;
                    }
                }

                var api = new ZaltaVexDomain(credentials);

                if (!api.Open(domain))
                {
                    m_log.WriteLog(LogLevel.Error, $"Attempt to open domain {domain} failed. Error: {api.GetLastError()}");
                    return;
                }

                // A domain is registered once. Later runs over the same settings reuse the
                // existing MigratedDomain and its item list, and the duplicate checks below rely
                // on that list.
                if (!MigratorSettings.Instance.FoundDomains.ContainsKey(domain))
                {
                    m_log.WriteLog(LogLevel.Info, $"Found {domain} domain");

                    // The domain's d_backup properties are captured when the domain is first
                    // found. The domain-level filter.dat and roster.dat files are attached only
                    // when the config connection exists.
                    var migratedDomain = new MigratedDomain(domain, String.Empty, api.GetProperties("d_backup"));

                    if (m_rcpClient != null)
                    {
                        // Both paths are built from the configured source config root and OS type,
                        // because the domain's files sit under the domain-named folder there.
                        var filterDatFileSourcePath =
                            RcpUtils.GetGlobalConfigPath(
                                MigratorSettings.Instance.ZaltavexSourceConfigPath,
                                domain + @"/filter.dat",
                                MigratorSettings.Instance.ZaltavexSourceOsType);

                        var rosterDatFileSourcePath =
                            RcpUtils.GetGlobalConfigPath(
                                MigratorSettings.Instance.ZaltavexSourceConfigPath,
                                domain + @"/roster.dat",
                                MigratorSettings.Instance.ZaltavexSourceOsType);

                        RcpUtils.ReadFileContent(
                            m_rcpClient,
                            filterDatFileSourcePath,
                            (content) =>
                            {
                                migratedDomain.FilterDat = content;
                            });

                        RcpUtils.ReadFileContent(
                            m_rcpClient, 
                            rosterDatFileSourcePath, 
                            (content) =>
                            {
                                migratedDomain.RosterDat = content;
                            });
                    }
                    else
                    {
                        m_log.WriteLog(LogLevel.Error, "Unable to read domain config files. RCP client is not connected");
                    }

                    MigratorSettings.Instance.FoundDomains.Add(domain, migratedDomain);
                }

                // Names the properties to fetch in bulk for each account type, separated by
                // semicolons. Properties not listed, such as u_aliaslist or u_accountdisabled, are
                // fetched later one account at a time through GetValue. FindAccountsOneByOne
                // reuses these same lists.
                var filterList = new Dictionary<AccountType, string>
                {
                    { AccountType.User, @"u_alias;u_mailbox;u_name;u_comment;u_type;u_password;u_authmode;u_authmodevalue;u_remoteaddress;u_useremoteaddress;u_backup;u_accountvalid" },
                    { AccountType.Resource, @"s_type" },
                    { AccountType.Group, @"g_description;g_groupwareshared;g_groupwaremembers;g_name" },
                    { AccountType.StaticRoute, @"r_alias;r_activity;r_saveto;r_name" },
                    { AccountType.MailingList, @"m_digestconfirmed;m_listfile_contents" }
                };

                int requestedCount = 0;
                int totalCount = 0;

                foreach (var filter in filterList)
                {
                    // Each call returns account name to property dictionary for one type's
                    // property set, and that dictionary becomes the item's property list.
                    var accountList = api.GetAccountsProperties(filter.Value);

                    foreach (var account in accountList)
                    {
                        // Accounts already recorded under this domain, matched by SourceAddress,
                        // are not processed again. This is what makes repeated runs add no
                        // duplicates.
                        if (MigratorSettings.Instance.FoundDomains[domain].Items
                         .Exists(item => item.SourceAddress.Equals(account.Key)))
                        {
                            continue;
                        }

                        ProcessAccount(domain, account.Key, account.Value);
                    }

                    // requestedCount counts every account returned, including skipped ones and
                    // ones not selected. totalCount is the server's own count for each type.
                    requestedCount += accountList.Count;
                    totalCount += api.GetTotalAccounts(filter.Key);
                }

                // Without a filter, a shortfall means the bulk read returned fewer accounts than
                // the server reports. With a filter, it means fewer accounts came back than names
                // were requested for this domain. Example: 3 requested in x.com and 2 returned
                // gives 2 < 3, so the fallback runs. If 10 are returned, it does not run, even
                // when the 3 requested names are not among them.
                if (m_requestedDomainsAndItemsList == null ? requestedCount < totalCount : requestedCount < m_requestedDomainsAndItemsList[domain].Count)
                {
                    int count = m_requestedDomainsAndItemsList == null ? totalCount : m_requestedDomainsAndItemsList[domain].Count;

                    m_log.WriteLog(LogLevel.Info, $"Some accounts were not provided. Received {requestedCount} from {count}. Now, we try to workaround it");

                    FindAccountsOneByOne(filterList, domain, api);
                }
            }
            catch (Exception ex)
            {
                m_log.WriteLog(LogLevel.Error, $"Failed to process domain {domain}. Error: {ex.Message}");
            }
            finally
            {
                // Per-domain state is cleared whatever happened, so no later domain reuses this
                // domain's account handle or connection.
                m_accountApi = null;

                if (m_rcpClient != null)
                {
                    m_rcpClient.Disconnect();
                    m_rcpClient = null;
                }

            }
        }

        private void ProcessAccount(string domainName, string accountName, Dictionary<string, string> propertyList)
        {
            try
            {
                // With a filter, the part of the account name before '@' must be in the domain's
                // requested list. A name without '@' makes Substring throw, and that account is
                // logged by the catch below.
                if (string.IsNullOrEmpty(accountName) || 
                    (m_requestedDomainsAndItemsList != null && 
                     (!m_requestedDomainsAndItemsList.ContainsKey(domainName) || 
                      !m_requestedDomainsAndItemsList[domainName].Contains(accountName.Substring(0, accountName.IndexOf('@'))))))
                {
                    m_log.WriteLog(LogLevel.Debug, $"{accountName} skipped. It is not selected for migration");
                    return;
                }

                // u_type decides which builder runs. It comes from the property list or, failing
                // that, from opening the account.
                var typeStr = GetValue(propertyList, @"u_type", accountName);
                if (string.IsNullOrEmpty(typeStr))
                {
                    m_log.WriteLog(LogLevel.Error, $"Failed to read U_Type for {accountName}. Master object skipped.");
                    return;
                }

                // Makes sure u_backup is in the property dictionary the new item carries. Nothing
                // is added when the value is empty.
                AddPropertyIfNotExists(ref propertyList, "u_backup", accountName);

                // Enum.Parse throws on text that names no AccountType member, and the catch below
                // logs that and drops the account.
                var type = GetAccountType(typeStr);
                MigratedItem item = null;

                switch (type)
                {
                    case AccountType.User:
                        item = GetUser(propertyList, accountName);
                        break;

                    case AccountType.MailingList:
                        item = GetMailingList(propertyList, accountName);
                        break;

                    case AccountType.StaticRoute:
                        item = GetStaticRoute(propertyList, accountName);
                        break;

                    case AccountType.Group:
                        item = GetGroup(propertyList, accountName);
                        break;

                    case AccountType.Resource:
                        item = GetResource(propertyList, accountName);
                        break;

                    default:
                        m_log.WriteLog(LogLevel.Warning, $"Migration of {type} items is not supported");
                        return;
                }

                // The builders return null on purpose for accounts that are to be skipped: a
                // disabled user, a missing alias list, an unsplittable shared group address or an
                // unsupported resource type.
                if (item == null)
                {
                    m_log.WriteLog(LogLevel.Debug, @"Have null item for account name=" + accountName);
                    return;
                }

                // The per-account files (filters, folder mapping, webmail settings, RSS mapping)
                // are read through the domain's connection. Each callback stores its content on
                // the item.
                if (m_rcpClient != null)
                {
                    var filterDatFileSourcePath = RcpUtils.GetAccountFileSourcePath(accountName, "filter.dat");
                    var foldermappingSourcePath = RcpUtils.GetAccountFileSourcePath(accountName, "foldermapping.xml");
                    var webmailSourcePath = RcpUtils.GetAccountFileSourcePath(accountName, @"~webmail/settings.xml");
                    var rssMappingPath = RcpUtils.GetAccountFileSourcePath(accountName, "rssmapping.txt");

                    RcpUtils.ReadFileContent(
                        m_rcpClient,
                        filterDatFileSourcePath,
                        (content) =>
                        {
                            item.FilterDat = content;
                        });

                    RcpUtils.ReadFileContent(
                        m_rcpClient,
                        foldermappingSourcePath,
                        (content) =>
                        {
                            item.FolderMapping = content;
                        });

                    RcpUtils.ReadFileContent(
                        m_rcpClient,
                        webmailSourcePath,
                        (content) =>
                        {
                            item.WebmailSettings = content;
                        });

                    RcpUtils.ReadFileContent(
                        m_rcpClient,
                        rssMappingPath,
                        (content) =>
                        {
                            item.RssMapping = content;
                        });
                }
                else
                {
                    m_log.WriteLog(LogLevel.Error, "Unable to read user config files. RCP client is not connected");
                }

                m_log.WriteLog(LogLevel.Info, $"Found {accountName} {item.Type}");

                // Shared groups come back from GetGroup as public folders and are kept per target
                // domain instead of in the domain's items. The SourceAddress and SourceUsername
                // checks against FoundDomains therefore do not include them.
                var pf = item as MigratedPublicFolder;
                if (pf != null)
                {
                    if (!MigratorSettings.Instance.IwPublicFolderList.ContainsKey(pf.TargetDomain))
                    {
                        MigratorSettings.Instance.IwPublicFolderList.Add(pf.TargetDomain, new List<MigratedPublicFolder>());
                    }
                    MigratorSettings.Instance.IwPublicFolderList[pf.TargetDomain].Add(pf);
                    return;
                }

                // Needs FoundDomains to already hold domainName, which ProcessDomain ensures for
                // its own domain before processing accounts.
                MigratorSettings.Instance.FoundDomains[domainName].Items.Add(item);
            }
            catch (Exception ex)
            {
                m_log.WriteLog(LogLevel.Error, $"Attempt to process user failed. Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds the value only when it is non-empty, so an account that cannot be opened simply
        /// lacks the key.
        /// </summary>
        private void AddPropertyIfNotExists(ref Dictionary<string, string> propertyList, string propertyName, string accountName)
        {
            if (propertyList.ContainsKey(propertyName))
            {
                return;
            }

            var propertyValue = GetValue(propertyList, propertyName, accountName);
            if (!string.IsNullOrEmpty(propertyValue))
            {
                propertyList.Add(propertyName, propertyValue);
            }
        }

        private AccountType GetAccountType(string uType)
        {
            return (AccountType)Enum.Parse(typeof(AccountType), uType);
        }

        /// <summary>
        /// Returns the cached value when the property list has it. Otherwise it reads the property
        /// from the account itself and returns an empty string when the account cannot be opened.
        /// m_accountApi must be set, so this works only during ProcessDomain.
        /// </summary>
        private string GetValue(Dictionary<string, string> propertyList, string name, string accountName)
        {
            if (propertyList.ContainsKey(name))
            {
                return propertyList[name];
            }

            // The short-circuit skips Open when the account was the last one opened. Consecutive
            // lookups during one ProcessAccount call therefore open the account once.
            var accountOpen = accountName.Equals(m_openedAccount) || m_accountApi.Open(accountName);

            if (accountOpen)
            {
                m_openedAccount = accountName;
                return m_accountApi.GetProperty(name);
            }
            return string.Empty;
        }


        private MigratedUser GetUser(Dictionary<string, string> propertyList, string accountName)
        {
            // Any non-empty value other than "0" counts as disabled, and the user is left out of
            // the migration.
            var disabledValue = GetValue(propertyList, "u_accountdisabled", accountName);
            if (!string.IsNullOrEmpty(disabledValue) && !disabledValue.Equals("0"))
            {
                m_log.WriteLog(LogLevel.Info, $"Skipping account {accountName}. Account login is disabled, so it cannot be migrated");
                return null;
            }

            var aliasList = GetAliasList(GetValue(propertyList, "u_aliaslist", accountName));
            if (aliasList == null)
            {
                return null;
            }

            string password = string.Empty;
            // The password is read only when either export flag is on. Otherwise it stays empty
            // even if the property list holds one.
            if (MigratorSettings.Instance.ExportUserPasswords || MigratorSettings.Instance.ExportAdminPasswords)
            {
                password = GetValue(propertyList, "u_password", accountName);

                // "*" is what comes back when a password is not exported, so it is stored as an
                // empty password, not a literal asterisk.
                if (password.Equals("*"))
                {
                    password = string.Empty;
                    m_log.WriteLog(LogLevel.Info, $"Password not exported for {aliasList[0]}");
                }
            }

            // The first alias serves as both the address and the username, and the full alias list
            // is kept as a copy.
            return new MigratedUser(
                aliasList[0], // Address
                aliasList[0], // Username is alias so that mailbox can be found
                null, // no target name is known at this moment
                new List<string>(aliasList),
                GetValue(propertyList, "u_name", accountName),
                GetValue(propertyList, "u_comment", accountName),
                propertyList)
            {
                CreateRemoteAddress = GetValue(propertyList, "u_useremoteaddress", accountName).Equals("1"),
                RemoteAddress = GetValue(propertyList, "u_remoteaddress", accountName),
                AuthMode = Convert.ToInt32(GetValue(propertyList, "u_authmode", accountName)),
                AuthModeValue = GetValue(propertyList, "u_authmodevalue", accountName),
                Password = password
            };
        }

        private MigratedMailingList GetMailingList(Dictionary<string, string> propertyList, string accountName)
        {
            var aliasList = GetAliasList(GetValue(propertyList, "u_aliaslist", accountName));
            if (aliasList == null)
            {
                return null;
            }

            // Members are one per line. "a@x\r\nb@x\r\n" gives two members, since empty entries
            // from the trailing CRLF are removed.
            var memberStr = GetValue(propertyList, "m_listfile_contents", accountName);
            if (!string.IsNullOrEmpty(memberStr))
            {
                List<string> members = new List<string>(memberStr.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));

                m_log.WriteLog(LogLevel.Debug, $"Mailing list has {members.Count} members");

                foreach (var member in members)
                {
                    if (!MigratorSettings.Instance.MailingListMemberList.ContainsKey(accountName))
                    {
                        MigratorSettings.Instance.MailingListMemberList.Add(accountName, new List<string>());
                    }

                    // Members are appended under the source account name, so processing the same
                    // list again appends them again.
                    MigratorSettings.Instance.MailingListMemberList[accountName].Add(member);
                }
            }

            return new MigratedMailingList(
                aliasList[0],
                aliasList[0],
                aliasList[0],
                null,
                propertyList);
        }

        private MigratedStaticRoute GetStaticRoute(Dictionary<string, string> propertyList, string accountName)
        {
            var aliasList = GetAliasList(GetValue(propertyList, "u_aliaslist", accountName));
            if (aliasList == null)
            {
                return null;
            }

            // The route's target folder (r_saveto) and name (r_name) are read here, and the first
            // alias serves as the address.
            return new MigratedStaticRoute(
                aliasList[0],
                aliasList[0],
                aliasList[0],
                GetValue(propertyList, "r_saveto", accountName),
                GetValue(propertyList, "r_name", accountName),
                propertyList);
        }

        private MigratedItem GetGroup(Dictionary<string, string> propertyList, string accountName)
        {
            var aliasList = GetAliasList(GetValue(propertyList, "u_aliaslist", accountName));
            if (aliasList == null)
            {
                return null;
            }

            var groupwareSharedStr = GetValue(propertyList, @"g_groupwareshared", accountName);
            var groupwareMembersStr = GetValue(propertyList, @"g_groupwaremembers", accountName);

            // Whether the group is shared decides its kind: a shared group becomes a public
            // folder, and any other group becomes a plain group.
            bool groupwareShared = ZaltaVexCom.BoolResult(groupwareSharedStr);

            if (groupwareShared)
            {
                var parts = aliasList[0].Split('@');
                if (parts.Length != 2)
                {
                    m_log.WriteLog(LogLevel.Error, $"Cannot split {aliasList[0]} to group and domain. Cannot create MigratedPublicFolder");
                    return null;
                }

                m_log.WriteLog(LogLevel.Debug, $"New migrated public folder {aliasList[0]}. G_GroupwareShared={groupwareSharedStr}, G_GroupwareMembers={groupwareMembersStr}");

                return new MigratedPublicFolder(
                    parts[0], // Name
                    parts[1], // Domain
                    aliasList[0], // Address
                    null, // IFolder 
                    propertyList
                    );
            }
            else
            {
                return new MigratedGroup(
                   aliasList[0], // Address
                   null, // Target name
                   new List<string>(aliasList),
                   GetValue(propertyList, @"g_name", accountName),
                   GetValue(propertyList, @"g_description", accountName),
                   propertyList);
            }
        }

        private MigratedResource GetResource(Dictionary<string, string> propertyList, string accountName)
        {
            var aliasList = GetAliasList(GetValue(propertyList, "u_aliaslist", accountName));
            if (aliasList == null)
            {
                return null;
            }

            var type = GetValue(propertyList, "s_type", accountName);
            // s_type is mapped to an item type. An unmapped value yields Unknown, and the resource
            // is not created.
            MigratedItemType itemType = ZaltaVexAccount.STypeToItemType(type);
            if (itemType == MigratedItemType.Unknown)
            {
                m_log.WriteLog(LogLevel.Error, $"Unsupported S_Type = {type}");
                return null;
            }

            return new MigratedResource(
                aliasList[0],
                aliasList[0],
                null,
                aliasList[0], // ExchangeUsername
                itemType,
                propertyList);
        }

        private string[] GetAliasList(string aliasListStr)
        {
            if (string.IsNullOrEmpty(aliasListStr))
            {
                m_log.WriteLog(LogLevel.Error, "AliasList not provided for user");
                return null;
            }
            // One trailing ';' is removed before splitting, so "a@x;b@x;" gives ["a@x", "b@x"],
            // and element 0 is the address every builder uses.
            if (aliasListStr.EndsWith(@";"))
            {
                aliasListStr = aliasListStr.Substring(0, aliasListStr.Length - 1);
            }
            var aliasList = aliasListStr.Split(';');
            if (aliasList.Length == 0)
            {
                m_log.WriteLog(LogLevel.Error, $"Failed to split alias list {aliasListStr}");
                return null;
            }

            return aliasList;
        }

        /// <summary>
        /// Writes "name@domain" keys that map to their domain into missingAccounts. Dictionary.Add
        /// throws on a key that is already present, for example a name requested twice. That
        /// exception leaves FindAccountsOneByOne and is logged by ProcessDomain.
        /// </summary>
        private void AddMissingIfNotFound(string domainName, List<string> accountList, Dictionary<string, string> missingAccounts)
        {
            // When the domain was never registered (for example, it failed to open), every listed
            // account counts as missing.
            if (!MigratorSettings.Instance.FoundDomains.ContainsKey(domainName))
            {
                foreach (var account in accountList)
                {
                    missingAccounts.Add($"{account}@{domainName}", domainName);
                }
                return;
            }

            foreach (var accountName in accountList)
            {
                // Accounts are matched on SourceUsername, so the names passed in must be in the
                // same form the items store.
                if (!MigratorSettings.Instance.FoundDomains[domainName].Items
                    .Exists(item => item.SourceUsername.Equals(accountName)))
                {
                    missingAccounts.Add($"{accountName}@{domainName}", domainName);
                }
            }
        }

        private void FindAccountsOneByOne(Dictionary<AccountType, string> filterList, string domainName, ZaltaVexDomain api)
        {
            var missingAccounts = new Dictionary<string, string>();

            // With a filter, missing accounts are gathered from every requested domain, not only
            // domainName. Each entry keeps its own domain so ProcessAccount files it correctly.
            if (m_requestedDomainsAndItemsList != null)
            {
                if (!m_requestedDomainsAndItemsList.ContainsKey(domainName))
                {
                    return;
                }
                foreach (var domain in m_requestedDomainsAndItemsList)
                {
                    AddMissingIfNotFound(domain.Key, domain.Value, missingAccounts);
                }
            }
            else
            {
                // Without a filter, the domain's complete account list is compared against what
                // the bulk pass recorded.
                var accountList = api.GetAccountList();
                AddMissingIfNotFound(domainName, accountList, missingAccounts);
            }

            foreach (var missingAccount in missingAccounts)
            {
                try
                {
                    // Accounts that cannot be opened are skipped without a log entry. A successful
                    // Open also leaves this account current for AddProperties.
                    if (!m_accountApi.Open(missingAccount.Key))
                    {
                        continue;
                    }

                    // The dictionary ignores case, so "u_type" and the lowercase filter names
                    // still match the keys.
                    var propertyList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    propertyList.Add("u_type", m_accountApi.GetProperty("U_Type"));

                    var type = GetAccountType(propertyList["u_type"]);
                    m_log.WriteLog(LogLevel.Info, $"getaccountsproperties() failed to provide {type} {missingAccount}");

                    switch (type)
                    {
                        case AccountType.User:
                        case AccountType.MailingList:
                        case AccountType.StaticRoute:
                        case AccountType.Group:
                        case AccountType.Resource:
                            // Fetches that type's bulk property set one property at a time, so the
                            // item gets the same properties as in the bulk pass.
                            AddProperties(propertyList, filterList[type]);
                            break;

                        default:
                            m_log.WriteLog(LogLevel.Info, $"{type} is not supported.");
                            // Moves on to the next missing account, without calling ProcessAccount
                            // for this one.
                            continue;
                    }

                    // ProcessAccount applies the same selection and duplicate filing as for bulk
                    // results. Values it still lacks, such as u_aliaslist, come from GetValue.
                    ProcessAccount(missingAccount.Value, missingAccount.Key, propertyList);
                }
                catch (Exception ex)
                {
                    // An error on one account is logged and the loop moves on to the next missing
                    // account.
                    m_log.WriteLog(LogLevel.Error, $"Error while processing account {missingAccount}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Reads each listed property not already present from the account m_accountApi currently
        /// has open, so the caller must have opened the right account first. This does not update
        /// m_openedAccount.
        /// </summary>
        private void AddProperties(Dictionary<string, string> propertyList, string requiredProperties)
        {
            var properties = requiredProperties.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var property in properties)
            {
                if (!propertyList.ContainsKey(property))
                {
                    propertyList.Add(property, m_accountApi.GetProperty(property));
                }
            }
        }
    }
}
