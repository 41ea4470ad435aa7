/*
 * Runs a multi-threaded migration from an Exchange, Office 365, Kerio or ZaltaVex source into a
 * ZaltaVex target, with static work queues and counters shared by all MigratorCore instances. The
 * first instance started after Reset expands public folders, turns off the target password policy,
 * writes the global webmail config and enqueues one creation task per selected domain. Every
 * started instance then drains the creation queue, where a domain task enqueues one creation task
 * per selected item and each created item enqueues a migration task. When the finished creation
 * count equals the enqueued count, each instance drains the migration queue; the last instance
 * still running subscribes shared folders, and the last one to call MigrationFinished reports the
 * combined result to the page. Reset must be called between runs because the queues and counters
 * are static.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.ExchangeAccess;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.IMAP;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;
using Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi;
using Zaltavex.ExchangeMigratorLib.MasterObjects;
using Zaltavex.ExchangeMigratorLib.MigrationCore.Migrators;
using Zaltavex.ExchangeMigratorLib.Services;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Newtonsoft.Json;
using RcpClientWrapperImport;
using LogLevel = Zaltavex.ZaltavexUtils.Log.LogLevel;

namespace Zaltavex.ExchangeMigratorEngine.MigrationCore
{
    public class MigratorCore
    {
        /// <summary>
        /// True once this instance has been told to stop (Abort, Stop) or has called
        /// MigrationFinished; every task loop and task body checks it to stop picking up or
        /// continuing work.
        /// </summary>
        public bool IsFinished
        {
            get
            {
                // CompareExchange with equal value and comparand never changes m_finish, so this
                // is an atomic read of a flag written by other threads.
                return (Interlocked.CompareExchange(ref m_finish, 0, 0) > 0);
            }
        }

        /// <summary>
        /// Number of Start calls since Reset; the value a Start call gets decides its role (1 means
        /// initializer), and the total is the count of instances expected to call
        /// MigrationFinished.
        /// </summary>
        private static int m_threadId = 0;
        /// <summary>
        /// Incremented once per MigrationFinished call; compared with m_threadId to find the last
        /// running instance (difference of 1) and the last finisher (equal).
        /// </summary>
        private static int m_finishedThreadCount = 0;
        /// <summary>
        /// Starts at 1 and drops by one for each failed instance, so the run reports success only
        /// while it stays above zero; for example, one failure out of three instances leaves 0 and
        /// the page gets false.
        /// </summary>
        private static int m_success = 1;

        /// <summary>
        /// Page that receives text messages, progress and the final result; all reporting in this
        /// class goes through it.
        /// </summary>
        private Zaltavex.ExchangeMigratorDefs.Interfaces.IPageMigration m_pageMigration = null;
        private Thread m_workerThread = null;
        /// <summary>
        /// Per-instance stop flag (0 running, 1 finished), written with Interlocked and read
        /// through IsFinished.
        /// </summary>
        private int m_finish = 0;
        /// <summary>
        /// Migrator of the master object this instance is currently migrating; kept in a field so
        /// Abort can reach it from another thread, and set to null for items that have nothing to
        /// migrate.
        /// </summary>
        private Zaltavex.ExchangeMigratorLib.Interfaces.IMigrator m_migrator = null;


        /// <summary>
        /// Raised above zero by the initializer only after all domains are enqueued; until then the
        /// other instances keep polling even when the creation counters are equal (both 0 at
        /// start).
        /// </summary>
        private static int m_creationalTasksEnqueued = 0;
        private static readonly Random m_random = new Random();
        /// <summary>
        /// Names of domains already handled in this run, guarded by its own lock, so two instances
        /// cannot create the same domain twice.
        /// </summary>
        private static SortedSet<string> m_migratedDomains = new SortedSet<string>();

        //--------------------------- Creational tasks -------------------------------------
        private static int m_creationalTaskCount = 0;
        /// <summary>
        /// Every creation task increments this in its finally block, even on failure or early
        /// return, so it eventually matches m_creationalTaskCount.
        /// </summary>
        private static int m_creationalTaskFinished = 0;


        //--------------------------- Migration tasks --------------------------------------
        private static Queue<Action<MigratorCore>> m_createQueue = new Queue<Action<MigratorCore>>();
        /// <summary>
        /// Filled only by CreateMasterObjectTask; each action takes the MigratorCore that dequeues
        /// it, so migration runs with that instance's m_migrator, log and stop flag.
        /// </summary>
        private static Queue<Action<MigratorCore>> m_migrateQueue = new Queue<Action<MigratorCore>>();


        private Zaltavex.ZaltavexUtils.Log.Logger.Helper m_log = new Zaltavex.ZaltavexUtils.Log.Logger.Helper("MigratorCore");
        /// <summary>
        /// Greedy groups split the settings text into everything up to the last
        /// "&lt;signature&gt;&lt;item&gt;&lt;text&gt;", the signature text, and everything from the
        /// last "&lt;/text&gt;" on; without Singleline the dot does not cross line breaks, so
        /// multi-line settings text does not match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex m_signatureRegex = new System.Text.RegularExpressions.Regex(@"^(.*\<signature\>\<item\>\<text\>)(.*)(\<\/text\>.*)$");

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pageMigration">Migration page form</param>
        public MigratorCore(Zaltavex.ExchangeMigratorDefs.Interfaces.IPageMigration pageMigration)
        {
            // Only stores the page; no thread starts until Start is called.
            m_pageMigration = pageMigration;
        }

        /// <summary>
        /// Value of the target's password-policy property read before it was turned off; null means
        /// nothing to restore, either because it was never read or because it was already restored.
        /// </summary>
        private string m_origPassPolicy = null;

        /// <summary>
        /// Saves the current value of the password-policy property and then sets it to "0"; the
        /// result is only logged, so the run goes on whether or not the change succeeded.
        /// </summary>
        private void DisablePasswordPolicyTemporary()
        {
            var credentials = MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials();
            Zaltavex.ExchangeMigratorLib.Com.ZaltaVexApi apiCom = new Zaltavex.ExchangeMigratorLib.Com.ZaltaVexApi(credentials);
            m_origPassPolicy = apiCom.GetProperty("C_Accounts_Policies_Pass_Enable");
            var result = apiCom.SetProperty("C_Accounts_Policies_Pass_Enable", "0");
            m_log.WriteLog(LogLevel.Info, "Disable of password policy on target server " + (result ? "succeeded" : "failed") + "");
        }

        /// <summary>
        /// Puts back the value saved by DisablePasswordPolicyTemporary, then clears it, so the
        /// second of the two call sites (end of creation and end of InitAndProcessQueue) does
        /// nothing.
        /// </summary>
        private void RestorePasswordPolicy()
        {
            // Instances other than the initializer never read the policy, so for them this always
            // returns here.
            if (string.IsNullOrEmpty(m_origPassPolicy))
                return;

            var credentials = MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials();
            Zaltavex.ExchangeMigratorLib.Com.ZaltaVexApi apiCom = new Zaltavex.ExchangeMigratorLib.Com.ZaltaVexApi(credentials);
            var result = apiCom.SetProperty("C_Accounts_Policies_Pass_Enable", m_origPassPolicy);
            m_log.WriteLog(LogLevel.Info, "Restore of password policy on target server " + (result ? "succeeded" : "failed") + "");
            m_origPassPolicy = null;
        }

        #region ----------------------------------------- Creational ----------------------------------------------

        /// <summary>
        /// Forwards to the instance that dequeued the task, so the domain is created with that
        /// instance's state and not the enqueuing one's.
        /// </summary>
        private static void CreateDomainTaskThread(string name, MigratedDomain domain, Zaltavex.ExchangeMigratorEngine.MigrationCore.MigratorCore mc)
        {
            mc.CreateDomainTask(name, domain);
        }
        /// <summary>
        /// Creates one target domain, writes its filter, roster and directory-service files over
        /// RCP, and enqueues a creation task for each selected item; every exit path, including a
        /// skipped duplicate or a failed creation, counts the task finished.
        /// </summary>
        private void CreateDomainTask(string name, MigratedDomain domain)
        {
            m_log.WriteLog(LogLevel.Debug, string.Format("Creating domains in {0}", GetHashCode())); // DEBUG
            Zaltavex.ExchangeMigratorDefs.Utils.LoginCredentials credentials = null;
            
            try
            {
                if (IsFinished)
                    return;

                // The name is recorded before the domain is created, so a failed creation still
                // blocks another attempt for that name until Reset clears the set.
                lock (m_migratedDomains)
                {
                    if (m_migratedDomains.Contains(name))
                    {
                        m_log.WriteLog(LogLevel.Error, "Domain " + name + " already created. Skipping");
                        return;
                    }

                    m_migratedDomains.Add(name);
                }

                // These credentials are captured by every member task enqueued below, so all items
                // of the domain are created with the same login.
                credentials = MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials();
                Zaltavex.ExchangeMigratorLib.Com.ZaltaVexDomain domainCom = new Zaltavex.ExchangeMigratorLib.Com.ZaltaVexDomain(credentials);
                ReportMessage("Creating domain " + name);
                // A failed domain returns before enqueuing its members, so none of them is created
                // or migrated.
                if (!domainCom.CreateDomain(domain))
                {
                    ReportMessage("Unable to create domain " + domain.Name + ". All domain members will be skipped");
                    return;
                }


                //---------------------------- write filter.dat and roster.dat files ---------------------------------
                if (RcpUtils.InitRcpClient(credentials, MigratorSettings.Instance.ZaltavexServerVersion, null) is IRcpClientWrapper8 rcpClient)
                {
                    try
                    {
                        string filterDatPath = domain.Name + "/" + "filter.dat";
                        string rosterDatPath = domain.Name + "/" + "roster.dat";
                        // The last argument is a deferred path supplier built from the same
                        // relative path under the global config location; it is only a delegate
                        // here and is evaluated inside WriteConfigFile.
                        RcpUtils.WriteConfigFile("Domain", rcpClient, domain.FilterDat, filterDatPath, () => RcpUtils.GetGlobalConfigTargetPath(filterDatPath));
                        RcpUtils.WriteConfigFile("Domain", rcpClient, domain.RosterDat, rosterDatPath, () => RcpUtils.GetGlobalConfigTargetPath(rosterDatPath));

                        // Domain directory service integration
                        if (domain.Service != null && domain.Service.Enabled)
                        {
                            var syncadPath = RcpUtils.GetGlobalConfigTargetPath("syncad.dat");
                            // A failed write of the directory-service settings is only logged; the
                            // domain and its members are still processed.
                            if (!rcpClient.WriteDirectoryService(syncadPath,
                                                                 domain.Name,
                                                                 domain.Service.Enabled,
                                                                 domain.Service.Host,
                                                                 domain.Service.UseTls,
                                                                 domain.Service.BackupHost,
                                                                 domain.Service.Username,
                                                                 domain.Service.Password,
                                                                 domain.Service.DomainName,
                                                                 domain.Service.UseDomainName,
                                                                 domain.Service.UserFilter,
                                                                 domain.Service.GroupFilter))
                            {
                                m_log.WriteLog(LogLevel.Error, "Failed to write to " + syncadPath + " file");
                            }
                        }
                    }
                    finally
                    {
                        // Disconnect runs in finally so the RCP connection is closed even if a
                        // file write throws.
                        rcpClient.Disconnect();
                    }
                }
                else
                {
                    m_log.WriteLog(LogLevel.Error, "Unable to write domain config files. RCP client is not connected");
                }
                //---------------------------- write filter.dat and roster.dat files ---------------------------------

                // select and add users for further migration
                if (domain.SelectedItems == null || IsFinished)
                    return;

                // Holding the queue lock while enqueuing keeps other instances from dequeuing a
                // half-filled batch.
                lock (m_createQueue)
                {
                    foreach (var item in domain.SelectedItems)
                    {
                        m_createQueue.Enqueue((mc) => { CreateMasterObjectTaskThread(item, credentials, mc); });
                        // The member count is raised here, before this domain task's own finished
                        // increment in finally, so finished can never equal count while these
                        // members are still pending.
                        Interlocked.Increment(ref m_creationalTaskCount);
                    }

                    ReportMessage(string.Format("Enqueued {0} items from domain {1}.", domain.SelectedItems.Count, domain.Name));
                }
            }
            catch (Exception ex)
            {
                // Any exception marks only this domain as failed in the log and page; the finally
                // still counts the task finished so the other instances do not wait forever on it.
                m_log.WriteLog(LogLevel.Error, ex.Message);
                ReportMessage("Failed to create domain " + domain.Name);
            }
            finally
            {
                Interlocked.Increment(ref m_creationalTaskFinished);
            }
        }

        /// <summary>
        /// Forwards to the dequeuing instance; the lambda captures the enqueuing instance, but the
        /// work runs on mc.
        /// </summary>
        private void CreateMasterObjectTaskThread(Zaltavex.ExchangeMigratorDefs.Items.Base.MigratedItem masterObject,
                                                  Zaltavex.ExchangeMigratorDefs.Utils.LoginCredentials credentials,
                                                  Zaltavex.ExchangeMigratorEngine.MigrationCore.MigratorCore mc)
        {
            mc.CreateMasterObjectTask(masterObject, credentials);
        }
        /// <summary>
        /// Creates one account, list, group, resource or static route on the target, then enqueues
        /// its migration; the target-side clients built here are handed to the migration task.
        /// </summary>
        private void CreateMasterObjectTask(Zaltavex.ExchangeMigratorDefs.Items.Base.MigratedItem masterObject, Zaltavex.ExchangeMigratorDefs.Utils.LoginCredentials credentials)
        {
            try
            {
                m_log.WriteLog(LogLevel.Debug, string.Format("Creating master object {0} in {1}", masterObject.TargetAddress, GetHashCode()));  //DEBUG
                if (IsFinished)
                    return;

                // Deleting the journal record makes the later migration treat this source address
                // as never migrated before.
                if (masterObject.ForcedInitialMigration)
                {
                    JournalOperator.Instance.DeleteUser(masterObject.SourceAddress);
                    m_log.WriteLog(LogLevel.Debug, "User " + masterObject.SourceAddress + " data removed from database in order to force initial migration");
                }

                var statistic = Statistics.Instance.GetStatObject(masterObject.SourceAddress);
                // The callback writes each status and message reported by the account client
                // straight into this item's statistics object.
                Zaltavex.ExchangeMigratorLib.Com.ZaltaVexAccount zaltavexAccountCom =
                         new Zaltavex.ExchangeMigratorLib.Com.ZaltaVexAccount(credentials, (status, msg) => { statistic.Status = status; statistic.StatusMsg = msg; });
                var newApiClient = Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi.ZaltaVexClient.ConnectAndLogin(credentials);

                // The as cast gives null for non-user items, which ConfigureRemoteAddressForUser
                // ignores.
                ConfigureRemoteAddressForUser(masterObject as MigratedUser);

                ReportMessage("Creating " + masterObject.SourceAddress);
                // CreateItem has already reported the outcome to the page; on failure no migration
                // task is enqueued, and the finally still counts this task finished.
                if (!CreateItem(zaltavexAccountCom, masterObject))
                    return;

                if (IsFinished)
                    return;

                statistic.State = Statistics.MigrationState.Created;

                // enqueue creation of subitems -> each thread has its own MigratorCore and ZaltaVexAccount
                lock (m_migrateQueue)
                {
                    // The closure carries the statistics object and both target clients into the
                    // migration step, so the migration reuses the connections created here.
                    m_migrateQueue.Enqueue((mc) => { MigrateMasterObjectTaskThread(masterObject, statistic, zaltavexAccountCom, newApiClient, mc); });
                }

                // m_allTasks grows by one per successfully created item, so the progress total
                // rises while creation is still running.
                lock (m_progressLock)
                {
                    ++m_allTasks;
                    ReportProgress(m_finishedTasks, m_allTasks);
                }
            }
            catch (Exception er)
            {
                // Failures before the item was created are reported to the page as "Unable to
                // create", the same text CreateItem uses.
                m_log.WriteLog(LogLevel.Error, "Failed to create " + masterObject.TypeName() + " " + masterObject.SourceAddress + ". Error: " + er.Message);
                ReportItem(false, masterObject.TypeName(), masterObject.SourceAddress);
            }
            finally
            {
                Interlocked.Increment(ref m_creationalTaskFinished);
            }
        }

        /// <summary>
        /// Static forwarder so the migration step runs on the MigratorCore that dequeued it.
        /// </summary>
        private static void MigrateMasterObjectTaskThread(Zaltavex.ExchangeMigratorDefs.Items.Base.MigratedItem masterObject,
                                                          Zaltavex.ExchangeMigratorDefs.Items.Stats.Statistics.MasterObjectStats statistic,
                                                          Zaltavex.ExchangeMigratorLib.Com.ZaltaVexAccount zaltavexAccountCom,
                                                          Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi.ZaltaVexClient newApiClient,
                                                          Zaltavex.ExchangeMigratorEngine.MigrationCore.MigratorCore mc)
        {
            mc.MigrateMasterObjectTask(masterObject, statistic, zaltavexAccountCom, newApiClient);
        }

        /// <summary>
        /// Builds the webmail settings text that WriteItemConfigFiles later uploads, putting
        /// masterObject.Signature in place of any existing signature.
        /// </summary>
        private void UpdateSignatureInWebMailSettings(Zaltavex.ExchangeMigratorDefs.Items.Base.MigratedItem masterObject, RcpClientWrapperImport.IRcpClientWrapper8 rcpClient)
        {
            // Settings already carried by the item are edited as they are; only when they are
            // empty is the current file read from the target account.
            if (string.IsNullOrEmpty(masterObject.WebmailSettings))
            {
                RcpUtils.ReadAccountConfigFile(masterObject.TargetAddress, rcpClient, (settings) => { masterObject.WebmailSettings = settings; }, "~webmail/settings.xml");
            }

            // Still empty after the read: a minimal settings document holding only the signature
            // is built.
            if (string.IsNullOrEmpty(masterObject.WebmailSettings))
            {
                masterObject.WebmailSettings = "<settings><signature><item><text>" + masterObject.Signature + "</text></item></signature></settings>";
                m_log.WriteLog(LogLevel.Info, "Failed to read actual user settings from target server for " + masterObject.TargetAddress + ". Creating new settings file ~webmail/settings.xml.");
            }
            else
            {
                // update signature independently on actual value, since the users are often accustomed to
                // sign themselves inconsistently
                Match m = m_signatureRegex.Match(masterObject.WebmailSettings);
                if (m.Success)
                {
                    // Example:
                    // "<settings><signature><item><text>Old</text></item></signature></settings>"
                    // with Signature "New" keeps groups 1 and 3 and gives
                    // "<settings><signature><item><text>New</text></item></signature></settings>".
                    masterObject.WebmailSettings = m.Groups[1].Value + masterObject.Signature + m.Groups[3].Value;
                    m_log.WriteLog(LogLevel.Debug, "Signature updated in webmail settings for " + masterObject.TargetAddress);
                }
                else
                {
                    int settingsEnd;
                    // No signature element: a new one is inserted just before the first
                    // "</settings>", so it ends up inside the root element.
                    if ((settingsEnd = masterObject.WebmailSettings.IndexOf("</settings>")) != -1)
                    {
                        m_log.WriteLog(LogLevel.Info, "Settings file ~webmail/settings.xml doesn't contain signature. New signature for " + masterObject.TargetAddress + " will be added");
                        masterObject.WebmailSettings = masterObject.WebmailSettings.Insert(settingsEnd, "<signature><item><text>" + masterObject.Signature + "</text></item></signature>");
                    }
                    else
                    {
                        m_log.WriteLog(LogLevel.Error, "Content of settings file ~webmail/settings.xml is complete surprise for me. Skipping modification for " + masterObject.TargetAddress + ", i.e. signature remain as is. settings.xml: " + masterObject.WebmailSettings + "");
                        // Null settings are what WriteItemConfigFiles then passes on for
                        // "~webmail/settings.xml".
                        masterObject.WebmailSettings = null;
                    }
                }
            }
        }

        /// <summary>
        /// Migrate one master object
        /// </summary>
        /// <param name="masterObject">Master object to migrate</param>
        private void MigrateMasterObjectTask(Zaltavex.ExchangeMigratorDefs.Items.Base.MigratedItem masterObject,
                                             Statistics.MasterObjectStats statistic,
                                             Zaltavex.ExchangeMigratorLib.Com.ZaltaVexAccount zaltavexAccountCom,
                                             ZaltaVexClient newApiClient)
        {
            // Exceptions from any step, including the connection check, end in the catch below;
            // the finally always marks the statistics done.
            try
            {
                if (IsFinished)
                    return;

                ReportMessage("Migrating " + masterObject.SourceAddress + " ...");
                m_log.WriteLog(LogLevel.Debug, string.Format("Migrating master object {0} in {1}", masterObject.TargetAddress, GetHashCode()));  //DEBUG

                // Create one connection to source for each master object migration
                using (IService connection = CreateConnection())
                {
                    if (connection == null)
                    {
                        // The assignment inside the throw sets the status message first, so the
                        // catch keeps it instead of replacing it with the exception dump.
                        throw new Exception((statistic.StatusMsg = "Connection to source service not established"));
                    }

                    m_log.WriteLog(LogLevel.Notice, string.Format("Creating {0} migrator {1}", masterObject.Type, masterObject.SourceAddress));
                    switch (masterObject.Type)
                    {
                        case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.User:
                            {
                                // Each user is migrated under its own impersonated identity,
                                // chosen by the configured impersonation type.
                                connection.Impersonate(MigratorSettings.Instance.ExchangeServerImpersonificationType, masterObject.Id(MigratorSettings.Instance.ExchangeServerImpersonificationType));
                                UserMigration newUserMigrator = new UserMigration(connection, masterObject as MigratedUser, zaltavexAccountCom, newApiClient);
                                InitMigrator(statistic, newUserMigrator);
                                // Only a result that is a User with an associated mailbox gets its
                                // vCard set and goes on to Explore and Migrate; a null result or
                                // unassociated mailbox is reported OK and skipped.
                                Zaltavex.ExchangeMigratorLib.MasterObjects.User user = m_migrator.CreateItem() as Zaltavex.ExchangeMigratorLib.MasterObjects.User;

                                if (user != null && user.MailboxIsAssociated == true)
                                {
                                    user.SetVCard();
                                }
                                else
                                {
                                    // A null migrator is the signal, checked after the switch,
                                    // that this item has nothing further to migrate.
                                    m_migrator = null;
                                    statistic.Status = Zaltavex.ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.OK;
                                    statistic.StatusMsg = "User skipped, because mailbox is not associated.";
                                }
                            }
                            break;

                        case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.MailingList:
                        case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.UserGroup:
                            {
                                // In case of group and O365 migration source it is impossible to impersonate all users 
                                // in configured group, so impersonated account always has to be configured in transit application.
                                // The logged user has to has impersonate rights in O365 enviroment.
                                if (MigratorSettings.Instance.MigrationSource == MigrationSourceType.Office365)
                                    connection.Impersonate(Microsoft.Exchange.WebServices.Data.ConnectingIdType.SmtpAddress, MigratorSettings.Instance.Office365ImpersonateEmail);

                                // For non-Office 365 sources the connection is used without
                                // impersonation for groups and lists.
                                InitMigrator(statistic, new GroupMigration(connection, masterObject));
                                m_migrator.CreateItem();
                                break;
                            }

                        case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.PublicFolder:
                            {
                                connection.Impersonate(MigratorSettings.Instance.ExchangeServerImpersonificationType, masterObject.Id(MigratorSettings.Instance.ExchangeServerImpersonificationType));
                                MigratedPublicFolder migratedPublicFolder = masterObject as MigratedPublicFolder;
                                PublicFoldersMigration publicFolderMigrator = new PublicFoldersMigration(connection, migratedPublicFolder);
                                InitMigrator(statistic, publicFolderMigrator);
                                // Public folders start from the item's root folder, cast to
                                // IFolder, instead of the parameterless CreateItem used for the
                                // other types.
                                publicFolderMigrator.CreateItem((IFolder)migratedPublicFolder.RootFolder);
                                break;
                            }

                        case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.StaticRoute:
                            {
                                m_migrator = null;
                                statistic.Status = Zaltavex.ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.OK;
                                statistic.StatusMsg = "Static route does not have any items to migrate";
                                break;
                            }

                        case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.Resource:
                        case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.RoomResource:
                        case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.EquipmentResource:
                            {
                                // A resource is created on the target with its account; it has no mailbox items to migrate
                                m_migrator = null;
                                statistic.Status = Zaltavex.ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.OK;
                                statistic.StatusMsg = "Resource does not have any items to migrate";
                                break;
                            }

                        default:
                            {
                                m_migrator = null;
                                statistic.Status = Zaltavex.ExchangeMigratorDefs.Items.Stats.Statistics.StatusType.OK;
                                statistic.StatusMsg = "Migration for this item type is not implemented";
                                // The status is set to OK before the throw, so the catch keeps
                                // this message and does not overwrite it with an exception dump.
                                throw new Exception(statistic.StatusMsg);
                            }
                    }

                    m_log.WriteLog(LogLevel.Info, "Starting migration");
                    // Items that left m_migrator null only log their status message here.
                    if (m_migrator == null)
                    {
                        m_log.WriteLog(LogLevel.Info, statistic.StatusMsg + "");
                    }
                    else
                    {
                        // The order matters: Explore first, then Migrate, then the account config
                        // files, then AfterMigration.
                        m_migrator.Explore();
                        m_migrator.Migrate();

                        // Runs after Migrate so the filter, folder mapping, webmail and RSS data
                        // gathered during migration are written to the target.
                        WriteItemConfigFiles(masterObject);
                        m_migrator.AfterMigration();
                    }
                }

                ReportMessage("Finished " + masterObject.SourceAddress + " migration");
            }
            catch (Exception er)
            {
                // Keeps a message set earlier (connection failure, unsupported type, or a status
                // from the account callback) and only fills an empty one with the dumped
                // exception.
                if (string.IsNullOrEmpty(statistic.StatusMsg))
                {
                    statistic.StatusMsg = Zaltavex.ExchangeMigratorDefs.Utils.LogUtils.DumpException(er);
                }
                m_log.WriteLog(LogLevel.Error, string.Format("{0}", er));
                ReportMessage("Failed to migrate " + masterObject.SourceAddress);
            }
            finally
            {
                // Done is called on success, skip and failure alike, so every item's statistics
                // are closed.
                statistic.Done();

                // After a stop, progress is no longer advanced, so the page's counter reflects
                // only work finished before it.
                if (IsFinished == false)
                {
                    lock (m_progressLock)
                    {
                        ++m_finishedTasks;
                        ReportProgress(m_finishedTasks, m_allTasks);
                    }
                }
            }
        }


        #endregion ----------------------------------------- Creational ----------------------------------------------


        /// <summary>
        /// Init queue
        /// </summary>
        private void InitAndProcessQueue()
        {
            // Run only by the first instance started after Reset; prepares the shared state and
            // then joins the creation loop like the other instances.
            m_log.WriteLog(LogLevel.Debug, string.Format("Initializing queue in {0}", GetHashCode()));       // DEBUG
            bool success = true;
            // Stays true only while this method itself must report the end; once
            // ProcessCreationQueue is entered, that method takes over the MigrationFinished call.
            bool handlesProcessQueue = true;
            try
            {
                // Connect to exchange source
                ReportMessage("Connecting to source");
                // Public folders are expanded before any domain is enqueued, presumably so the
                // selected items include the expanded folders; a failed connection here is
                // silently skipped.
                ExpandPublicFolders();
                if (IsFinished)
                    return;

                ReportMessage("Populating task queue with selected domains");

                // The policy is turned off before any account exists on the target and restored in
                // the finally below or when creation ends, whichever comes first.
                DisablePasswordPolicyTemporary();

                // Progress counters are static and not touched by Reset, so they are zeroed here
                // at the start of each run.
                lock (m_progressLock)
                {
                    m_allTasks = 0;
                    m_finishedTasks = 0;
                    ReportProgress(m_finishedTasks, m_allTasks);
                }

                lock (m_createQueue)
                {
                    // Written inside the queue lock, so other instances cannot start creating
                    // domains before the global webmail settings are in place.
                    WriteGlobalConfig();

                    // Fill queue with selected users
                    foreach (var domain in MigratorSettings.Instance.FoundDomains)
                    {
                        // A domain with no selected items is enqueued only when empty domains are
                        // to be created.
                        if (domain.Value.SelectedItems.Count > 0 || MigratorSettings.Instance.CreateEmptyDomains == true)
                        {
                            m_createQueue.Enqueue((mc) => { CreateDomainTaskThread(domain.Key, domain.Value, mc); });
                            Interlocked.Increment(ref m_creationalTaskCount);
                            m_log.WriteLog(LogLevel.Debug, "Domain " + domain.Key + " enqueued for creation");
                        }
                        else
                        {
                            m_log.WriteLog(LogLevel.Debug, "Domain " + domain.Key + " was not enqueued for creation because there are selected no items");
                        }
                    }

                    // Set even when nothing was enqueued; this tells the waiting instances that
                    // the initial batch is complete.
                    Interlocked.Increment(ref m_creationalTasksEnqueued);

                    // With nothing to create, the method returns here and the finally reports the
                    // end for this instance.
                    if (m_createQueue.Count == 0)
                    {
                        success = true;
                        return;
                    }
                }

                ReportMessage("All selected domains enqueued for processing");
                handlesProcessQueue = false;
                // Joins the shared creation loop; from here on that method owns the end-of-run
                // report for this instance.
                ProcessCreationQueue();
            }
            catch (Exception er)
            {
                ReportMessage(er.Message);
                // A failure in setup counts as one failed instance, which makes the final combined
                // result false.
                success = false;
            }
            finally
            {
                // Restores the password policy on every exit, including exceptions; if the
                // creation loop already restored it, this call does nothing.
                RestorePasswordPolicy();
                if (handlesProcessQueue == true)
                {
                    ReportMessage("Migration core ended");
                    MigrationFinished(success);
                }
            }
        }

        /// <summary>
        /// Uploads the configured source webmail settings as the target's global
        /// "_webmail/settings.xml"; with no RCP client it does nothing and logs nothing.
        /// </summary>
        private void WriteGlobalConfig()
        {
            var credentials = MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials();
            var rcpClient = RcpUtils.InitRcpClient(credentials, MigratorSettings.Instance.ZaltavexServerVersion, null);
            if (rcpClient == null)
            {
                return;
            }
            try
            {
                RcpUtils.WriteGlobalConfigFile(rcpClient, MigratorSettings.Instance.ZaltavexSourceWebmailSettings, "_webmail/settings.xml");
            }
            finally
            {
                rcpClient.Disconnect();
            }
        }

        /// <summary>
        /// Shared creation loop run by every instance: runs queued creation tasks, and when none
        /// are left and all are counted finished, switches to the migration queue.
        /// </summary>
        private void ProcessCreationQueue()
        {
            m_log.WriteLog(LogLevel.Debug, string.Format("Processing queue in {0}", GetHashCode()));       // DEBUG
            ReportMessage("Processing creational tasks");
            // Cleared when control passes to ProcessMigrationQueue, which makes its own
            // MigrationFinished call, so this instance is counted finished only once.
            bool mustReportEnd = true;
            try
            {
            do
            {
                Action<MigratorCore> task;
                lock (m_createQueue)
                {
                    // Dequeuing under the lock means each task runs on exactly one instance.
                    task = m_createQueue.Count > 0 ? m_createQueue.Dequeue() : null;
                }

                // An empty queue does not mean creation is over: other instances may still be
                // running domain tasks that will enqueue more items.
                if (task == null)
                {
                    int done = Interlocked.CompareExchange(ref m_creationalTaskFinished, 0, 0);
                    int all = Interlocked.CompareExchange(ref m_creationalTaskCount, 0, 0);
                    int taskEnqueued = Interlocked.CompareExchange(ref m_creationalTasksEnqueued, 0, 0);
                    // Example: one domain with two users gives count 1 at enqueue, count 3 after
                    // the domain task, and finished 3 after both user tasks, so the migration
                    // starts only then.
                    if (done == all && taskEnqueued > 0)
                    {
                        // Only the initializer ever holds a saved value, so only it restores the
                        // policy here, as soon as all accounts exist.
                        if (string.IsNullOrEmpty(m_origPassPolicy) == false)
                            RestorePasswordPolicy();

                        ReportMessage("All creational tasks done. Starting migration");
                        mustReportEnd = false;
                        ProcessMigrationQueue();
                        break;
                    }
                    else if (IsFinished)
                        break;

                    // Polls every 100 ms while creation tasks on other instances are still
                    // running.
                    Thread.Sleep(100);
                }
                else
                    task(this);

            } while (!IsFinished);
            }
            finally
            {
                // Reached when the loop ends because of a stop or an exception, so the instance is
                // still counted finished.
                if (mustReportEnd == true)
    {
       ReportMessage("Migration core ended");
       MigrationFinished(true);
    }
            }
        }

        /// <summary>
        /// Drains the migration queue on this instance; all creation tasks are finished by now, so
        /// nothing is added while it drains and an empty dequeue ends the loop.
        /// </summary>
        private void ProcessMigrationQueue()
        {
            Action<MigratorCore> task;

            do
            {
                lock (m_migrateQueue)
                {
                    task = m_migrateQueue.Count > 0 ? m_migrateQueue.Dequeue() : null;
                }

                task?.Invoke(this);

            } while (task != null);


            int threadId = Interlocked.CompareExchange(ref m_threadId, 0, 0);
            int finishedThreadCount = Interlocked.CompareExchange(ref m_finishedThreadCount, 0, 0);

            // A difference of 1 means every other started instance has already called
            // MigrationFinished, so only this one does the shared-folder pass; for example, with
            // three instances and two finished, 3 - 2 = 1.
            if ((threadId - finishedThreadCount) == 1)
            {
                ReportMessage("Processing folder subscriptions");
                SubscribeSharedFolders();
            }

            ReportMessage("All migration tasks done. Migration finished.");
            // Always reported as success; failures of single items are kept in their statistics
            // and do not lower m_success.
            MigrationFinished(true);
        }

        /// <summary>
        /// Cuts a folder path down to the part that begins at the first segment containing "@" and
        /// passes it to RcpUtils.SlashTarget with a single leading "~".
        /// </summary>
        private string NormalizeSubscribedFolderName(string subscribed)
        {
            List<string> splittedPath = new List<string>(subscribed.Split('/', '\\'));

            int idx = 0;
            while (idx < splittedPath.Count && !splittedPath[idx].Contains("@"))
            {
                ++idx;
            }

            string ret;
            if (idx < splittedPath.Count)
            {
                splittedPath.RemoveRange(0, idx);
                ret = RcpUtils.SlashTarget("~" + string.Join("/", splittedPath?.ToArray()).TrimStart('~'));
            }
            else
            {
                // A path with no "@" in any segment is returned unchanged.
                ret = subscribed;
            }

            return ret;
        }
        /// <summary>
        /// Unsubscribes every folder in the target set that is not in the source set; the journal
        /// entry is removed only when unsubscribing succeeds, so failed ones are retried on a later
        /// run.
        /// </summary>
        private void UnsubscribeSharedFolders(HashSet<string> sourceSubscribed, HashSet<string> targetSubscribed, string username, string gid, ZaltaVexGroupware gw)
        {
            foreach (var target in targetSubscribed)
            {
                if (!sourceSubscribed.Contains(target))
                {
                    // This is needed for open-sourced installation with domains has extensions,
                    // transform path to format folder can understood...
                    var path = NormalizeSubscribedFolderName(target);
                    if (!gw.Unsubscribe(gid, path))
                    {
                        m_log.WriteLog(LogLevel.Error, "Failed to unsubscribe folder " + target + " for user " + username);
                    }
                    else
                    {
                        JournalOperator.Instance.RemoveSubscribed(username, target);
                        m_log.WriteLog(LogLevel.Debug, "Unsubscribed folder " + target + " for user " + username);
                    }
                }
            }
        }
        /// <summary>
        /// Makes each user's target subscriptions match the requested list, tracked through the
        /// journal, then removes subscriptions the journal holds for selected users who are not in
        /// the list.
        /// </summary>
        private void SubscribeSharedFolders()
        {
            var credentials = MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials();
            using (ZaltaVexGroupware gw = new ZaltaVexGroupware(credentials))
            {
                foreach (var user in MigratorSettings.Instance.SubscribedFolderList)
                {
                    // Every groupware call below runs as the user logged in here, and the finally
                    // logs that user out.
                    if (!gw.LoginAsSuperuser(user.Key))
                    {
                        m_log.WriteLog(LogLevel.Error, "Cannot subscribe user " + user.Key + " to shared folders. Failed to impersonate as user");
                        continue;
                    }
                    try
                    {
                        // select default group
                        var gid = gw.OpenGroup("*");
                        if (string.IsNullOrEmpty(gid))
                        {
                            m_log.WriteLog(LogLevel.Error, "Cannot subscribe user " + user.Key + " to shared folders. Failed to open default group");
                            // This continue still runs the finally, so the user is logged out
                            // before the next one.
                            continue;
                        }

                        var subscribedFolders = JournalOperator.Instance.GetAlreadySubscribed(user.Key);

                        // Paths handled in this pass; used to skip duplicate requests and, at the
                        // end, as the set of paths that stay subscribed.
                        var checkedNames = new HashSet<string>();
                        foreach (var folder in user.Value)
                        {
                            if (checkedNames.Contains(folder.Path))
                            {
                                m_log.WriteLog(LogLevel.Info, "Duplicit subscription skipped: user " + user.Key + ", path " + folder.Path);
                                continue;
                            }
                            checkedNames.Add(folder.Path);

                            // Only paths the journal does not already record are added, so a rerun
                            // does not subscribe the same folder again.
                            if (!subscribedFolders.Contains(folder.Path))
                            {
                                // This is needed for open-sourced installation with domains has extensions,
                                // transform path to format folder can understood...
                                var path = NormalizeSubscribedFolderName(folder.Path);
                                var added = gw.AddFolder(gid, path, ZaltaVexClassTypes.FolderClass.SharedFolderClass, "");
                                if (added)
                                {
                                    m_log.WriteLog(LogLevel.Debug, "Subscribed folder " + path + " owned by " + folder.Owner + " to user " + user.Key);
                                    // Recorded in the journal only after AddFolder succeeds, so a
                                    // failed subscription is tried again on the next run.
                                    JournalOperator.Instance.AddSubscribed(user.Key, folder.Path);
                                }
                                else
                                {
                                    m_log.WriteLog(LogLevel.Error, "Failed to subscribed folder " + path + " owned by " + folder.Owner + " to user " + user.Key + ". Last error: " + gw.GetLastError());
                                }
                            }
                        }

                        // Every requested path, including those already subscribed, is in
                        // checkedNames, so only journal entries no longer requested are removed.
                        UnsubscribeSharedFolders(checkedNames, subscribedFolders, user.Key, gid, gw);

                    }
                    finally
                    {
                        gw.LogoutUser();
                    }
                }

                // remove all subscribed for all remaining users with no subscription requests
                foreach (var domain in MigratorSettings.Instance.FoundDomains)
                {
                    // Second pass for users with no requests at all: any subscriptions the journal
                    // still holds for them are removed.
                    foreach (MigratedItem item in domain.Value.SelectedItems)
                    {
                        if (!MigratorSettings.Instance.SubscribedFolderList.ContainsKey(item.SourceAddress))
                        {
                            var subscribedFolders = JournalOperator.Instance.GetAlreadySubscribed(item.SourceAddress);
                            if (subscribedFolders.Any())
                            {
                                if (!gw.LoginAsSuperuser(item.SourceAddress))
                                {
                                    m_log.WriteLog(LogLevel.Error, "Cannot subscribe user " + item.SourceAddress + " to shared folders. Failed to impersonate as user");
                                    continue;
                                }
                                try
                                {
                                    // select default group
                                    var gid = gw.OpenGroup("*");
                                    if (string.IsNullOrEmpty(gid))
                                    {
                                        m_log.WriteLog(LogLevel.Error, "Cannot unsubscribe user " + item.SourceAddress + " from shared folders. Failed to open default group");
                                        continue;
                                    }
                                    // An empty source set makes every journal entry for this user
                                    // count as no longer wanted.
                                    UnsubscribeSharedFolders(new HashSet<string>(), subscribedFolders, item.SourceAddress, gid, gw);
                                }
                                finally
                                {
                                    gw.LogoutUser();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the service returned by ExchangeConnector; used for both Exchange and Office 365
        /// sources.
        /// </summary>
        private IService CreateExchangeConnection()
        {
            var service = ExchangeConnector.GetService();
            return new ExService(service);
        }
        private IService CreateKerioImapConnection()
        {
            // The fourth argument is the inverted always-trust setting; master authentication uses
            // only the configured master password, with no user name.
            var imapClient = new IwImapClient(IwImapClient.ETargetType.Kerio,
                MigratorSettings.Instance.KerioHost,
                MigratorSettings.Instance.KerioImapPort,
                MigratorSettings.Instance.KerioImapUseTls,
                !MigratorSettings.Instance.KerioImapAlwaysTrust)
                    {
                        AuthType = IwImapClient.AuthenticationType.MasterAuth,
                        Password = MigratorSettings.Instance.ImapMasterPassword
                    };
            if (!imapClient.Connect())
            {
                // A failed connect throws without a Disconnect; a failed login disconnects first,
                // then throws.
                throw new Exception("Unable to connect to IMAP");
            }
            if (!imapClient.Login())
            {
                imapClient.Disconnect();
                throw new Exception("Unable to login to IMAP");
            }
            return new ImapService(imapClient);
        }
        private IService CreateZaltaVexConnection()
        {
            // Same pattern as the Kerio client, but logs in with SASL PLAIN as the configured
            // source administrator.
            var imapClient = new IwImapClient(IwImapClient.ETargetType.ZaltaVex,
                MigratorSettings.Instance.ZaltavexSourceLocation,
                MigratorSettings.Instance.ZaltavexSourceImapPort,
                MigratorSettings.Instance.ZaltavexSourceImapUseTls,
                !MigratorSettings.Instance.ZaltavexSourceImapAlwaysTrust)
                    {
                        AuthType = IwImapClient.AuthenticationType.SaslPlain,
                        UserName = MigratorSettings.Instance.ZaltavexSourceAdminUsername,
                        Password = MigratorSettings.Instance.ZaltavexSourceAdminPassword
                    };
            if (!imapClient.Connect())
            {
                throw new Exception("Unable to connect to ZaltaVex");
            }
            if (!imapClient.Login())
            {
                imapClient.Disconnect();
                throw new Exception("Unable to login to ZaltaVex");
            }
            return new ImapService(imapClient);
        }

        /// <summary>
        /// Chooses the source connection from the migration source setting; any failure, or an
        /// unknown source type, is logged and returned as null.
        /// </summary>
        private IService CreateConnection()
        {
            try
            {
                switch (MigratorSettings.Instance.MigrationSource)
                {
                    case MigrationSourceType.Exchange:
                        return CreateExchangeConnection();

                    case MigrationSourceType.Kerio:
                        return CreateKerioImapConnection();

                    case MigrationSourceType.ZaltaVex:
                        return CreateZaltaVexConnection();

                    case MigrationSourceType.Office365:
                        return CreateExchangeConnection();

                    default:
                        m_log.WriteLog(LogLevel.Error, string.Format("I don't know, how to create connection for {0}", MigratorSettings.Instance.MigrationSource));

                        return null;
                }
            }
            catch (Exception er)
            {
                m_log.WriteLog(LogLevel.Error, "Attempt to create connection failed. Error: " + er.Message);
                // Callers must check for null: MigrateMasterObjectTask turns it into a failure,
                // ExpandPublicFolders silently skips.
                return null;
            }
        }


        /// <summary>
        /// Uploads the per-account filter, folder mapping, webmail settings and RSS mapping files
        /// to the target account over one RCP connection.
        /// </summary>
        private void WriteItemConfigFiles(MigratedItem item)
        {
            var credentials = MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials();
            var rcpClient = RcpUtils.InitRcpClient(credentials, MigratorSettings.Instance.ZaltavexServerVersion, null);
            if (rcpClient != null)
            {
                // The signature is merged first so the webmail settings written below already
                // contain it.
                if (!string.IsNullOrEmpty(item.Signature))
                {
                    UpdateSignatureInWebMailSettings(item, rcpClient);
                }

                try
                {
                    RcpUtils.WriteAccountConfigFile(item.TargetAddress, rcpClient, item.FilterDat, "filter.dat");
                    RcpUtils.WriteAccountConfigFile(item.TargetAddress, rcpClient, item.FolderMapping, "foldermapping.xml");
                    RcpUtils.WriteAccountConfigFile(item.TargetAddress, rcpClient, item.WebmailSettings, "~webmail/settings.xml");
                    RcpUtils.WriteAccountConfigFile(item.TargetAddress, rcpClient, item.RssMapping, "rssmapping.txt");
                }
                finally
                {
                    rcpClient.Disconnect();
                }
            }
            else
            {
                m_log.WriteLog(LogLevel.Error, "Unabled to write account config files. RCP client is not connected");
            }
        }

        /// <summary>
        /// Besides storing the migrator, this attaches the item's statistics to it; it must run
        /// before any Explore or Migrate call.
        /// </summary>
        private void InitMigrator(Statistics.MasterObjectStats stats, Zaltavex.ExchangeMigratorLib.Interfaces.IMigrator newMigrator)
        {
            m_log.WriteLog(LogLevel.Debug, string.Format("Initializing migrator in {0}", GetHashCode())); //DEBUG
            m_migrator = newMigrator;

            m_migrator.Statistics = stats;
        }

        /// <summary>
        /// Turns on a remote address only for users, and only when the setting is enabled.
        /// </summary>
        private void ConfigureRemoteAddressForUser(MigratedUser user)
        {
            if (user == null)
                return;

            if (MigratorSettings.Instance.CreateRemoteAddress == false)
                return;

            user.CreateRemoteAddress = true;
            user.RemoteAddress = MigratorSettings.Instance.RemoteAddressPrefix + user.SourceAddress;
        }

        /// <summary>
        /// Creates the target object that matches the item type, reports the outcome to the page
        /// and, on success, records the source address in the journal.
        /// </summary>
        private bool CreateItem(Zaltavex.ExchangeMigratorLib.Com.ZaltaVexAccount accountCom, MigratedItem item)
        {
            bool DoCreate()
            {
                switch (item.Type)
                {
                    case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.User:
                        return accountCom.CreateAccount(item as MigratedUser);

                    case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.MailingList:
                        return accountCom.CreateMailingList(item as MigratedMailingList);

                    case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.PublicFolder:
                        return accountCom.CreateGroup(item, "Public folders", true, true);

                    case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.Resource:
                    case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.RoomResource:
                    case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.EquipmentResource:
                        return accountCom.CreateResource(item as MigratedResource);

                    case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.UserGroup:
                        return accountCom.CreateGroup(item, "User group", false, false);

                    case Zaltavex.ExchangeMigratorDefs.Items.Enums.MigratedItemType.StaticRoute:
                        return accountCom.CreateStaticRoute(item as MigratedStaticRoute);

                    default:
                        // An unlisted type counts as a failed creation, so no migration task is
                        // enqueued for it.
                        return false;
                }
            }

            bool createRet = DoCreate();

            ReportItem(createRet, item.TypeName(), item.SourceAddress);

            if (createRet)
            {
                m_log.WriteLog(LogLevel.Debug, "Registering master object " + item.SourceAddress + " in journal");
                // Only successful creations reach the journal, so a failed item leaves no record.
                RegisterInJournal(item);
            }

            return createRet;
        }


        /// <summary>
        /// Adds the source address only if it is not already present, so creating the same item
        /// again adds no second entry.
        /// </summary>
        private void RegisterInJournal(MigratedItem item)
        {
            if (JournalOperator.Instance.UserExists(item.SourceAddress) == false)
                JournalOperator.Instance.AddUser(item.SourceAddress);
        }

        /// <summary>
        /// Goes only to the page, not to the log, unlike ReportMessage.
        /// </summary>
        private void ReportItem(bool success, string itemTypeName, string itemName)
        {
            m_pageMigration.ReportMessage((success ? "Created" : "Unable to create") + " " + itemTypeName + ": " + itemName);
        }

        /// <summary>
        /// Asks the source to expand public folders and shows the returned text on the page; does
        /// nothing when public folder migration is set to None.
        /// </summary>
        private void ExpandPublicFolders()
        {
            if (MigratorSettings.Instance.PublicFoldersMigration == PublicFoldersMigrationType.None)
            {
                ReportMessage("Public folders migration disabled");
                return;
            }

            ReportMessage("Expanding public folders");

            // Create one connection to source for public folders
            using (IService connection = CreateConnection())
            {
                if (connection == null)
                {
                    return;
                }

                string log;
                connection.ExpandPublicFolders(out log);
                ReportMessage(log);
            }
        }

        #region Migration Form notifications

        /// <summary>
        /// Every message goes both to the log at Info level and to the page.
        /// </summary>
        private void ReportMessage(string message)
        {
            m_log.WriteLog(LogLevel.Info, message);
            m_pageMigration.ReportMessage(message);
        }

        private void ReportProgress(int finishedTasks, int allTasks)
        {
            m_pageMigration.ReportProgress(finishedTasks, allTasks);
        }

        /// <summary>
        /// Static lock that keeps m_allTasks and m_finishedTasks consistent with each other across
        /// instances when progress is reported.
        /// </summary>
        private static readonly object m_progressLock = new object();

        private static int m_allTasks = 0;
        private static int m_finishedTasks = 0;

        /// <summary>
        /// Marks this instance finished and counts it; only the call that brings the finished count
        /// up to m_threadId reports the combined result to the page.
        /// </summary>
        private void MigrationFinished(bool success = true)
        {
            Interlocked.Exchange(ref m_finish, 1);

            // Each failed instance lowers the shared flag by one, so a single failure is enough to
            // make the final result false.
            if (!success)
                Interlocked.Decrement(ref m_success);

            int threadId = Interlocked.CompareExchange(ref m_threadId, 0, 0);
            // Increment returns the new value, so exactly one caller sees it equal to the number
            // of started instances.
            int finishedThreadCount = Interlocked.Increment(ref m_finishedThreadCount);

            if (finishedThreadCount == threadId)
            {
                success = Interlocked.CompareExchange(ref m_success, 0, 0) > 0;
                m_pageMigration.MigrationFinished(success);
            }
        }

        #endregion Migration Form notifications

        /// <summary>
        /// Starts this instance's worker thread; the first Start after Reset runs initialization,
        /// later ones go straight to the creation loop.
        /// </summary>
        public void Start()
        {
            m_log.WriteLog(LogLevel.Debug, string.Format("Starting mc {0}", GetHashCode()));  //DEBUG
            // Incremented before the lock, so the counter also counts a call that then returns
            // because a thread already exists.
            int thisThread = Interlocked.Increment(ref m_threadId);

            lock (this)
            {
                if (m_workerThread != null)
                {
                    return;
                }

                // Cleared so a restarted instance does not stop at its first IsFinished check.
                Interlocked.Exchange(ref m_finish, 0);
                m_workerThread = (thisThread == 1) ? new Thread(() => { InitAndProcessQueue(); }) : new Thread(() => { ProcessCreationQueue(); });
                m_workerThread.Name = string.Format("MigratorCore-{0}", thisThread);
                // A foreground thread keeps the process alive until the worker ends.
                m_workerThread.IsBackground = false;
                m_workerThread.Start();
            }
        }

        /// <summary>
        /// Clears all static queues and counters so the next Start is numbered 1 and initializes a
        /// fresh run; the progress counters are zeroed later by InitAndProcessQueue.
        /// </summary>
        public static void Reset()
        {
            lock (m_createQueue)
            {
                m_createQueue.Clear();
            }
            lock (m_migrateQueue)
            {
                m_migrateQueue.Clear();
            }
            lock (m_migratedDomains)
            {
                m_migratedDomains.Clear();
            }

            Interlocked.Exchange(ref m_threadId, 0);
            Interlocked.Exchange(ref m_finishedThreadCount, 0);
            Interlocked.Exchange(ref m_success, 1);
            Interlocked.Exchange(ref m_creationalTaskCount, 0);
            Interlocked.Exchange(ref m_creationalTaskFinished, 0);
            Interlocked.Exchange(ref m_creationalTasksEnqueued, 0);
        }

        /// <summary>
        /// Sets the stop flag and also aborts the migrator now running on this instance, so a long
        /// item migration is interrupted and not only later tasks.
        /// </summary>
        public void Abort()
        {
            Interlocked.Exchange(ref m_finish, 1);

            lock (this)
            {
                // The lock on this instance matches the one in Start and Stop; m_migrator is null
                // between items and for items that have nothing to migrate.
                if (m_migrator != null)
                {
                    m_migrator.Abort();
                }
            }
        }

        /// <summary>
        /// Sets the stop flag and waits for the worker thread to end; unlike Abort it does not
        /// interrupt a running migrator, so the wait lasts until the next IsFinished check.
        /// </summary>
        public void Stop()
        {
            Interlocked.Exchange(ref m_finish, 1);

            Thread worker = null;
            lock (this)
            {
                if (m_workerThread == null)
                {
                    return;
                }

                worker = m_workerThread;
                // Clearing the field under the lock lets a later Start create a new thread.
                m_workerThread = null;
            }

            if (worker != null)
            {
                // Join runs after the lock is released, so Start and Abort on this instance are
                // not blocked while waiting.
                worker.Join();
            }
        }
    }
}
