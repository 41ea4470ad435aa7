/*
 * Wraps one migrated item as a migration master object, exposing its addresses and passing Explore
 * and Abort to a root folder that derived classes assign. It also owns a target IMAP connection.
 * InitTargetImapService builds the service, logs it in and impersonates where allowed, then
 * publishes it under a lock on the instance. DisposeTargetImapService releases it under the same
 * lock. Group member lists are written to the target through a separate account connection, whose
 * status callback updates the shared statistics entry for the source address.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.IMAP;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Root.Base;
using Zaltavex.ExchangeMigratorLib.MigrationCore.Base;
using Zaltavex.ZaltavexUtils.Log;
using ImapX.Collections;
using Microsoft.Exchange.WebServices.Data;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.MasterObjects.Base
{
    public abstract class MasterObjectBase : MigratableItem
    {
        protected IService m_service;
        /// <summary>
        /// Assigned by derived classes and null until then, which is why Explore and Abort use the
        /// null-conditional call while FolderSyncState would throw.
        /// </summary>
        protected RootFolderBase m_rootFolderBase;
        protected Logger.Helper m_log;
        protected MigratedItem m_itemBase;

        public string SourceAddress { get { return m_itemBase.SourceAddress; } }
        public string FolderSyncState { get { return m_rootFolderBase.FolderSyncState; } }
        public string TargetAddress { get { return m_itemBase.TargetAddress; } }
        public string TargetUsername { get { return m_itemBase.TargetUsername; } }
        public string Domain
        {
            get
            {
                var split = m_itemBase.TargetAddress.Split('@');
                if (split.Length <= 1)
                    return string.Empty;
                return split[1];
            }
        }
        public ImapService TargetImapService { get; private set; }

        public MasterObjectBase(string logName, MigratedItem itemBase, IService service)
        {
            m_log = new Logger.Helper(logName);
            m_itemBase = itemBase;
            m_service = service;
        }

        /// <summary>
        /// Opens a fresh account connection with the target credentials and returns false without
        /// saving when it is not connected; otherwise it returns the result of the account's own
        /// SetGroupMemberList for the target address.
        /// </summary>
        protected bool SetGroupMemberList(string logName, List<string> memberList)
        {
            m_log.WriteLog(LogLevel.TRACE, "Saving " + logName + " " + TargetAddress);
            // The callback copies each status and message the account reports into the statistics
            // entry for the source address; if no entry exists it only logs an error.
            var zaltavexAccount = new ZaltaVexAccount(MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials(), (status, msg) =>
            {
                var stats = Statistics.Instance.GetStatObject(m_itemBase.SourceAddress);
                if (stats == null)
                {
                    m_log.WriteLog(LogLevel.ERROR, "Missing stats object for " + m_itemBase.SourceAddress);
                    return;
                }
                stats.Status = status;
                stats.StatusMsg = msg;
            });
            if (!zaltavexAccount.IsConnected)
            {
                m_log.WriteLog(LogLevel.ERROR, "Failed to update " + logName + ". Unable to open connection to ZaltaVex");
                return false;
            }
            return zaltavexAccount.SetGroupMemberList(TargetAddress, memberList);
        }

        private bool CanImpersonate()
        {
            // Only users and public folders are impersonated; any other item type, or a null item,
            // yields false.
            bool result = m_itemBase is MigratedUser || m_itemBase is MigratedPublicFolder;
            m_log.WriteLog(LogLevel.TRACE, (m_itemBase == null ? "(null)" : m_itemBase.SourceAddress) + " can" + (result ? "" : "'t") + " impersonate");
            return result;
        }

        /// <summary>
        /// Returns true only after connect, login and, where allowed, impersonation all succeed; on
        /// any failure TargetImapService stays null.
        /// </summary>
        public bool InitTargetImapService()
        {
            // Clearing first means readers see null rather than the previous service while the new
            // connection is being built.
            lock (this)
            {
                TargetImapService = null;
            }

            var loginCredentials = MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials();
            // The certificate argument is the negation of ImapTrustCertificate, so trusting the
            // certificate passes false.
            var iwImapClient = new IwImapClient(IwImapClient.ETargetType.ZaltaVex,
                                         loginCredentials.Hostname, loginCredentials.ImapPort,
                                         loginCredentials.ImapUseTls,
                                         !loginCredentials.ImapTrustCertificate)
            {
                AuthType = IwImapClient.AuthenticationType.SaslPlain,
                UserName = loginCredentials.Username,
                Password = loginCredentials.Password
                
            };

            // Login is not attempted when Connect fails, but Disconnect runs in either case.
            bool serverOK = iwImapClient.Connect() && iwImapClient.Login();
            if (!serverOK)
            {
                iwImapClient.Disconnect();
                return false;
            }

            var imapService = new ImapService(iwImapClient);

            if (CanImpersonate())
            {
                try
                {
                    imapService.Impersonate(ConnectingIdType.SmtpAddress, m_itemBase.TargetAddress);
                }
                catch (System.Exception e)
                {
                    m_log.WriteLog(LogLevel.ERROR, "Impersonification failed with error: " + e.Message);
                    // The service is never published on this path, so disposing here releases its
                    // logged-in connection.
                    imapService.Dispose();
                    return false;
                }
            }

            m_log.WriteLog(LogLevel.INFO, "ImapService connection to " + loginCredentials.Hostname  +" successfuly established");

            // Published under the same lock that DisposeTargetImapService takes, so it cannot
            // interleave with a concurrent dispose.
            lock (this)
            {
                TargetImapService = imapService;
            }
            return true;
        }

        public void DisposeTargetImapService()
        {
            // Disposal and nulling happen together under the lock, so a second call finds null and
            // does nothing.
            lock (this)
            {
                if (TargetImapService != null)
                {
                    TargetImapService.Dispose();
                    TargetImapService = null;
                }
            }
        }

        /// <summary>
        /// The base implementation saves nothing and reports failure.
        /// </summary>
        public virtual bool SaveItem(string path, MigrationContext context) { return false; }

        public override void Explore()
        {
            m_rootFolderBase?.Explore();
        }

        public override void Abort()
        {
            m_rootFolderBase?.Abort();
        }

        private void DumpFolders(FolderCollection folders)
        {
            // Logs every folder path depth-first, recursing into subfolders whenever that
            // collection is present.
            foreach (ImapX.Folder folder in folders)
            {
                m_log.WriteLog(LogLevel.TRACE, folder.Path);
                if (folder.SubFolders != null)
                {
                    DumpFolders(folder.SubFolders);
                }
            }
        }
    }
}
