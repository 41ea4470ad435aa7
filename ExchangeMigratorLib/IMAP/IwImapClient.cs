/*
 * Wraps an ImapX client for one target server type and adds this migrator's custom commands:
 * capability checks, master or SASL login, impersonation, scripts, ACLs and category metadata.
 * Connect must come before Login. With SaslPlain, Login only stores credentials, and the real
 * login happens inside Impersonate. Every connected instance sits in a shared static list. One
 * dedicated thread walks that list every 150 seconds to keep sessions alive. InitIdleThread and
 * FinalizeIdleThread start and stop that thread under a lock on the list itself.
 */
using Zaltavex.ZaltavexUtils.Log;
using ImapX;
using ImapX.Authentication;
using ImapX.Collections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.IMAP.Commands;
using Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex;
using ImapX.Enums;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ExchangeMigratorJournal.Settings;
using System.Security.Authentication;
using System.Threading;
using System.Net.Sockets;

namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    public class IwImapClient
    {
        public enum AuthenticationType
        {
            MasterAuth,
            SaslPlain
        }

        public enum ETargetType
        {
            Kerio,
            ZaltaVex
        }

        private ImapClient m_imapClient = null;
        private Helper m_log;
        /// <summary>
        /// Holds the user currently acted as. It is set only after a successful impersonation and
        /// cleared at the start of an X-SETUSER attempt. GetAcl, SetCategories and the log text
        /// read it.
        /// </summary>
        private string m_impersonatedUser;
        public CommonFolderCollection Folders => m_imapClient?.Folders;
        public Capability Capabilities => m_imapClient?.Capabilities;
        public string Host => m_imapClient?.Host ?? string.Empty;
        public int Port => m_imapClient?.Port ?? 993;
        public bool UseTls => m_imapClient?.UseSsl ?? true;
        public bool Validate => m_imapClient?.ValidateServerCertificate ?? false;
        public char ImapPathDelimiter => m_imapClient.Behavior.FolderDelimeter;
        public AuthenticationType AuthType { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public ETargetType TargetType { get; private set; }

        /// <summary>
        /// Builds a new, unconnected client with the same target type, endpoint, validation and
        /// credentials as another one. No connection or impersonated user is carried over.
        /// </summary>
        public IwImapClient(IwImapClient imapClient)
            : this(imapClient.TargetType, imapClient.Host, imapClient.Port, imapClient.UseTls, imapClient.Validate)
        {
            AuthType = imapClient.AuthType;
            Password = imapClient.Password;
            UserName = imapClient.UserName;
        }

        public IwImapClient(ETargetType targetType, string host, int port, bool useTls, bool validate)
        {
            TargetType = targetType;
            // The log name shows target, host, port and TLS use, for example
            // "ImapClient-Kerio-host:993 (secure)".
            m_log = new Helper($"ImapClient-{TargetType}-{host}:{port}{(useTls ? " (secure)" : "")}");
            // Only TLS 1.1 and 1.2 are offered. validate controls server certificate checking.
            // Every ImapX log message is forwarded into this client's log with an "IMAPX: "
            // prefix.
            m_imapClient = new ImapClient(host, port, SslProtocols.Tls11 | SslProtocols.Tls12, validate)
            {
                LogCb = delegate (LogLevel level, string msg) { m_log.WriteLog(level, $"IMAPX: {msg}"); },
                UseSsl = useTls
            };
            m_imapClient.Behavior.FolderTreeBrowseMode = FolderTreeBrowseMode.List;
            var fetchMode =
                MessageFetchMode.Basic
                | MessageFetchMode.References
                | MessageFetchMode.GMailLabels
                | MessageFetchMode.GMailMessageId
                | MessageFetchMode.GMailThreadId
                | MessageFetchMode.ImplicitFlags
                | MessageFetchMode.Size;
            m_imapClient.Behavior.MessageFetchMode = fetchMode;
            m_imapClient.Behavior.RequestedHeaders = null;
            // Messages are not loaded automatically when a folder is opened. A body is downloaded
            // on first access and generated when missing.
            m_imapClient.Behavior.AutoPopulateFolderMessages = false;
            m_imapClient.Behavior.AutoDownloadBodyOnAccess = true;
            m_imapClient.Behavior.ExamineFolders = true;
            m_imapClient.Behavior.AutoGenerateMissingBody = true;

            m_log.WriteLog(LogLevel.Info, $"Initialized. Client will connect to {host}");
        }

        /// <summary>
        /// Connects to IMAP server and check its capabilities. X-KERIO for Kerio, X-ZALTAVEX-SERVER for ZaltaVex
        /// </summary>
        public bool Connect()
        {
            // Uses the global I/O timeout from settings.
            bool result = m_imapClient.Connect(MigratorSettings.Instance.IoTimeout);
            var logLevel = result ? LogLevel.Verbose : LogLevel.Error;
            m_log.WriteLog(logLevel, result ? $"Connected. Capabilities: {string.Join(" ", m_imapClient.Capabilities.All)}" : "Failed to connect");
            if (!result)
            {
                return false;
            }

            // Registration happens before the capability check. A false return from that check
            // therefore still leaves the client in the idle list until Disconnect.
            AddClientForIdle();

            // Each target type requires its own capability flag. A mismatch returns false but does
            // not close the connection.
            switch (TargetType)
            {
                case ETargetType.Kerio:
                    if (!m_imapClient.Capabilities.Kerio)
                    {
                        m_log.WriteLog(LogLevel.Error, "Connected IMAP should be Kerio, but there is no capability X-KERIO");
                        return false;
                    }
                    break;
                case ETargetType.ZaltaVex:
                    if (!m_imapClient.Capabilities.ZaltaVex)
                    {
                        m_log.WriteLog(LogLevel.Error, "Connected IMAP should be ZaltaVex, but there is no capability X-ZALTAVEX-SERVER");
                        return false;
                    }
                    break;
            }

            return true;
        }

        public void Disconnect()
        {
            // Only an open connection leaves the idle list here. A client whose socket already
            // dropped is removed by the idle thread when its NOOP fails with NotConnected.
            if (m_imapClient.IsConnected)
            {
                RemoveClientForIdle();

                m_imapClient.Disconnect();
                m_log.WriteLog(LogLevel.Verbose, $"Disconnected");
            }
        }

        public bool Login()
        {
            // MasterAuth logs in right away. SaslPlain returns true without contacting the server,
            // because its PLAIN message must carry the user to act as, and Impersonate sets that
            // user before calling DoLogin.
            switch (AuthType)
            {
                case AuthenticationType.MasterAuth:
                    m_imapClient.Credentials = new MasterAuthCredentials(Password);
                    break;
                case AuthenticationType.SaslPlain:
                    m_imapClient.Credentials = new SaslPlainAndImpersonificate(UserName, Password);
                    return true;
            }
            return DoLogin();
        }

        public void Logout()
        {
            if (m_imapClient.IsConnected)
            {
                var result = m_imapClient.Logout();
                m_log.WriteLog(LogLevel.Verbose, $"Logout was {(result ? "" : "un")}successful");
            }
        }

        public bool Impersonate(string userLogin)
        {
            // The path depends on the credentials Login installed. SASL authenticates again as the
            // target user; any other credentials send X-SETUSER on the current session.
            var saslPlain = m_imapClient.Credentials as SaslPlainAndImpersonificate;
            if (saslPlain != null)
            {
                saslPlain.ImpersonatedUser = userLogin;
                // DoLogin sends AUTHENTICATE PLAIN naming the new user, and then the connector
                // command must also report OK. If either step fails, m_impersonatedUser keeps its
                // previous value.
                bool success = DoLogin() && MimicIwConnector();
                if (success)
                {
                    m_impersonatedUser = userLogin;
                }
                return success;
            }

            // Cleared first so that a failed X-SETUSER leaves no earlier user for GetAcl,
            // SetCategories or the logs.
            m_impersonatedUser = string.Empty;

            var impersonification = new Impersonificate(userLogin);
            IList<string> loginData = new List<string>();
            // False here means the exchange itself failed. The server's answer is read from
            // impersonification.Result afterwards.
            if (!m_imapClient.SendAndReceive(impersonification.GetCommand(), ref loginData, impersonification))
            {
                m_log.WriteLog(LogLevel.Error, $"Failed to send impersonification command as user {userLogin}");
                return false;
            }

            bool result = impersonification.Result;
            var logLevel = result ? LogLevel.Verbose : LogLevel.Error;
            m_log.WriteLog(logLevel, $"{(result ? "Impersonificated" : "Failed to impersonificate")} as {userLogin}");
            if (result)
            {
                m_impersonatedUser = userLogin;
            }

            return result;
        }

        public bool RenameFolder(IFolder rawTargetFolder, string newName)
        {
            var targetFolder = rawTargetFolder as ImapFolder;
            if (targetFolder == null)
            {
                m_log.WriteLog(LogLevel.Error, $"Cannot rename {rawTargetFolder} to {newName}. Provided folder is not ImapFolder.");
                return false;
            }
            // The comparison with DisplayName is ordinal and case-sensitive, so a name that
            // differs only in case is still sent to the server.
            if (newName.Equals(targetFolder.DisplayName))
            {
                m_log.WriteLog(LogLevel.Verbose, $"No need to rename {targetFolder.TargetPath} to {newName}. Names are equal.");
                return true;
            }

            return targetFolder.Rename(newName);
        }

        public List<string> GetScript()
        {
            var getScript = new XGetScript();

            IList<string> getScriptData = new List<string>();
            // A failed exchange returns a new empty list, which has the same shape as an empty
            // script.
            if (!m_imapClient.SendAndReceive(getScript.GetCommand(), ref getScriptData, getScript))
            {
                return new List<string>();
            }

            var result = getScript.Result;
            m_log.WriteLog(LogLevel.Verbose, $"Received user's script: {string.Join("\r\n", result)}");
            return result;
        }

        /// <summary>
        /// Gets ACL for folder on ZaltaVex.
        /// </summary>
        public Dictionary<string, IFolderPermission> GetAcl(string folderPath)
        {
            // The impersonated user is passed along with the folder path. The result is returned
            // whether or not the exchange succeeded; only the log line depends on that.
            var getAcl = new GetAcl(folderPath, m_impersonatedUser);

            IList<string> getAclData = new List<string>();
            if (m_imapClient.SendAndReceive(getAcl.GetCommand(), ref getAclData, getAcl))
            {
                m_log.WriteLog(LogLevel.Verbose, $"Have {getAcl.Result.Count} ACL entries for {folderPath} folder");
            }
            return getAcl.Result;
        }

        public void SetCategories(List<Category> categories)
        {
            IList<string> data = new List<string>();
            // All categories are joined with ';' into one metadata value. No processor is passed,
            // so reply lines are not parsed, and a failure is only logged.
            if (!m_imapClient.SendAndReceive($"SETMETADATA \"{string.Empty}\" (/public/vendor/zaltavex/serverinfo/tagcolors {string.Join(";", categories)})", ref data, null))
            {
                m_log.WriteLog(LogLevel.Error, $"Failed to save categories for {m_impersonatedUser}");
            }
        }

        private bool DoLogin()
        {
            // Uses whatever credentials are installed on the wrapped client, so Login must have
            // run first.
            var result = m_imapClient.Login();
            m_log.WriteLog(LogLevel.Verbose, $"Login was {(result ? "" : "un")}successful");
            return result;
        }

        private bool MimicIwConnector()
        {
            IList<string> data = new List<string>();
            var iwConnector = new IwConnector();
            // Short-circuits: the command is sent only on an open, authenticated connection. The
            // result is true only when the exchange completes and the reply reports OK.
            return m_imapClient.IsConnected && m_imapClient.IsAuthenticated && m_imapClient.SendAndReceive(IwConnector.GetCommand(), ref data, iwConnector) && iwConnector.Success;
        }


        /// <summary>
        /// s_connectedClients is both the idle list and the lock and monitor object for all
        /// idle-thread coordination. s_toRemoveClients is filled by CheckIdle during a pass and
        /// drained after it.
        /// </summary>
        private static IList<IwImapClient> s_connectedClients = new List<IwImapClient>();
        private static IList<IwImapClient> s_toRemoveClients = new List<IwImapClient>();
        /// <summary>
        /// Passed to ImapX CheckIdle on every pass. It is separate from the loop's 150-second wake
        /// interval.
        /// </summary>
        private static TimeSpan s_idleTimeout = TimeSpan.FromMinutes(5);

        private void AddClientForIdle()
        {
            lock (s_connectedClients)
            {
                // A missing idle thread is only logged. The client is still added, and it will be
                // checked once InitIdleThread starts the thread.
                if (s_idleThread == null)
                {
                    m_log.WriteLog(LogLevel.Error, "IMAP idle thread is not running");
                }

                m_log.WriteLog(LogLevel.Verbose, $"Adding IMAP client for idle check: {m_impersonatedUser}");
                s_connectedClients.Add(this);
            }
        }

        private void RemoveClientForIdle()
        {
            lock (s_connectedClients)
            {
                if (s_idleThread == null)
                {
                    m_log.WriteLog(LogLevel.Error, "IMAP idle thread is not running");
                }

                m_log.WriteLog(LogLevel.Verbose, $"Removing IMAP client from idle check: {m_impersonatedUser}");
                // The idle thread calls this while it already holds the lock. Monitor locks are
                // reentrant, so the call does not block there.
                s_connectedClients.Remove(this);
            }
        }

        private void CheckIdle(TimeSpan timeout)
        {
            try
            {
                // Runs on the idle thread with the list lock held. A true return means a NOOP was
                // sent to keep the session alive.
                if (m_imapClient.CheckIdle(timeout))
                {
                    m_log.WriteLog(LogLevel.Verbose, $"Connection prolonged(NOOP) for {(string.IsNullOrEmpty(m_impersonatedUser) ? $"user {UserName}" : $"imperosonated user {m_impersonatedUser}")}");
                }
            }
            catch (SocketException e)
            {
                // Only a NotConnected socket error queues the client for removal. It cannot be
                // removed here because IdleLoop is still enumerating s_connectedClients. Other
                // errors leave the client in the list for the next pass.
                if (e.ErrorCode == (int)SocketError.NotConnected)
                {
                    m_log.WriteLog(LogLevel.Verbose, $"Failed command NOOP because socket is not connected, adding client for removing from idle check");
                    s_toRemoveClients.Add(this);
                }
                else
                {
                    m_log.WriteLog(LogLevel.Verbose, $"Failed command NOOP with error: {e.ToString()}");
                }
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.Verbose, $"Failed command NOOP with error: {e.ToString()}");
            }
        }

        private static Helper s_log = new Helper("ImapIdleThread");

        private static void IdleLoop()
        {
            try
            {
                // Monitor.Wait releases the lock while waiting, so Add and Remove can run, and it
                // returns false on each 150-second timeout. A Pulse from FinalizeIdleThread makes
                // it return true, which ends the loop.
                var waitTime = TimeSpan.FromSeconds(150);
                lock (s_connectedClients)
                {
                    while (Monitor.Wait(s_connectedClients, waitTime) == false)
                    {
                        s_log.WriteLog(LogLevel.Verbose, $"Idle loop will check {s_connectedClients.Count} clients");
                        foreach (var client in s_connectedClients)
                        {
                            client.CheckIdle(s_idleTimeout);
                        }

                        // Removal runs after enumeration so the list is not changed while it is
                        // being iterated. The queue is then cleared for the next pass.
                        foreach (var toremove in s_toRemoveClients)
                        {
                            toremove.RemoveClientForIdle();
                        }
                        s_toRemoveClients.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception escaping a pass ends the loop, and with it the thread.
                s_log.WriteLog(LogLevel.Error, $"Unexpected exception in IMAP idle thread: {e}");
            }
            s_log.WriteLog(LogLevel.Verbose, $"Ending IMAP idle thread");
        }

        private static Thread s_idleThread = null;

        public static void InitIdleThread()
        {
            lock (s_connectedClients)
            {
                if (s_idleThread == null)
                {
                    s_log.WriteLog(LogLevel.Verbose, "Starting IMAPIdleThread");
                    s_idleThread = new Thread(IdleLoop);
                    s_idleThread.Name = "IMAPIdleThread";
                    // As a foreground thread, it keeps the process alive until FinalizeIdleThread
                    // stops it.
                    s_idleThread.IsBackground = false;
                    s_idleThread.Start();
                }
            }
        }

        public static void FinalizeIdleThread()
        {
            Thread toWait = null;
            lock (s_connectedClients)
            {
                if (s_idleThread != null)
                {
                    toWait = s_idleThread;
                    // Cleared under the lock so that a later InitIdleThread call can start a new
                    // thread.
                    s_idleThread = null;
                    s_log.WriteLog(LogLevel.Verbose, $"Finalizing IMAPIdleThread with {s_connectedClients.Count} clients");
                    Monitor.Pulse(s_connectedClients);
                }
            }

            // The join happens outside the lock because the idle thread must reacquire the lock to
            // return from Monitor.Wait. Joining while holding it would deadlock.
            if (toWait != null)
            {
                toWait.Join();
            }
        }

    }
}
