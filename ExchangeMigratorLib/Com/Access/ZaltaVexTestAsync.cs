/*
 * Checks that the migrator can reach a ZaltaVex server, source or target, with the configured
 * settings. DoOperation first requires location, admin username and admin password to be set. It
 * then obtains login credentials and runs three probes in order: IMAP login and impersonation, a
 * groupware superuser session that creates and deletes a test calendar folder, and an RCP
 * connection. Each probe adds a message to m_errors on failure rather than throwing, so one
 * failing probe does not stop the next. When the groupware superuser credentials are missing, a
 * ZaltaVexRetrieveValueAsync run first fills them into MigratorSettings.
 */
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Groupware;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;
using System;

namespace Zaltavex.ExchangeMigratorLib.Com.Access
{
    public class ZaltaVexTestAsync : AsyncOperationBase
    {
        private bool m_sourceServer;

        public ZaltaVexTestAsync(bool sourceServer)
        {
            m_sourceServer = sourceServer;
        }

        protected override void DoOperation()
        {
            bool notContainsNullOrEmpty;

            if (m_sourceServer)
                notContainsNullOrEmpty = !string.IsNullOrEmpty(MigratorSettings.Instance.ZaltavexSourceLocation) && !string.IsNullOrEmpty(MigratorSettings.Instance.ZaltavexSourceAdminUsername) && !string.IsNullOrEmpty(MigratorSettings.Instance.ZaltavexSourceAdminPassword);
            else
                notContainsNullOrEmpty = !string.IsNullOrEmpty(MigratorSettings.Instance.ZaltavexServerLocation) && !string.IsNullOrEmpty(MigratorSettings.Instance.ZaltavexServerAdminUsername) && !string.IsNullOrEmpty(MigratorSettings.Instance.ZaltavexServerAdminPassword);

            // Any empty field stops the test before any connection is attempted.
            if (!notContainsNullOrEmpty)
            {
                m_errors.Add("Unable to complete request, because some required fields are empty");
                return;
            }

            var credentials = GetZaltaVexLoginCredentials();

            ImapTest(credentials);
            GroupwareTest(credentials);
            RcpTest(credentials);
        }

        /// <summary>
        /// When the GW user or password is empty, the retriever runs synchronously and its values
        /// are written into MigratorSettings. The method then calls itself once with retrieved =
        /// true. The second pass returns the credentials as they are, even if still empty, so at
        /// most one retrieval happens.
        /// </summary>
        private LoginCredentials GetZaltaVexLoginCredentials(bool retrieved = false)
        {
            var credentials = m_sourceServer ? MigratorSettings.Instance.GetZaltaVexSourceLoginCredentials() : MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials();

            if (string.IsNullOrEmpty(credentials.GwUser) || string.IsNullOrEmpty(credentials.GwPass))
            {
                if (!retrieved)
                {
                    var retriever = new ZaltaVexRetrieveValueAsync(m_sourceServer);
                    retriever.SyncOperation();
                    retriever.UpdateMigratorSettings();

                    return GetZaltaVexLoginCredentials(true);
                }
            }

            return credentials;
        }

        private void RcpTest(LoginCredentials credentials)
        {
            try
            {
                // The version is read from MigratorSettings, which the retriever in
                // GetZaltaVexLoginCredentials fills; when no retrieval ran, it must already have
                // been stored there.
                var serverVersion = m_sourceServer ? MigratorSettings.Instance.ZaltavexSourceVersion : MigratorSettings.Instance.ZaltavexServerVersion;

                if (string.IsNullOrEmpty(serverVersion))
                {
                    m_errors.Add("Missing ZaltaVex Server version");
                    return;
                }

                var rcpWrapper = RcpUtils.InitRcpClient(credentials, serverVersion, null);

                if (rcpWrapper == null)
                {
                    m_errors.Add("Failed to connect to RCP server");
                    return;
                }

                // Success only requires that a client could be created; it is disconnected
                // straight away.
                rcpWrapper.Disconnect();
            }
            catch (Exception e)
            {
                m_errors.Add("Failed to initialize RCP client. Error: " + e.Message);
            }
        }

        private void GroupwareTest(LoginCredentials credentials)
        {
            try
            {
                // Disposing gw logs out only while still connected; the LogoutUser in the finally
                // below clears that flag, so the logout is sent once.
                using (var gw = new ZaltaVexGroupware(credentials))
                {
                    // Logs in as the credentials' GW superuser and substitutes the configured
                    // admin for this server; a failed substitution also counts as failure, and
                    // Dispose then logs the superuser out.
                    if (!gw.LoginAsSuperuser(MigratorSettings.Instance.GetZaltaVexAdmin(m_sourceServer)))
                    {
                        m_errors.Add("Unable to login as superuser");
                        return;
                    }

                    try
                    {
                        // Opens the group with the default wildcard; an empty group id ends the
                        // test.
                        var gid = gw.OpenGroup();

                        if (string.IsNullOrEmpty(gid))
                        {
                            m_errors.Add("Failed to open default group");
                            return;
                        }

                        var calendarFolderType = Items.Folders.Base.IpfGroupwareFolder.GetGroupwareFolderId("IPF.Appointment");
                        var folderName = "IW2IW Test Calendar";

                        // create test folder
                        var created = gw.CreateFolder(gid, folderName, calendarFolderType);

                        // CreateFolder returns "1" on success and an empty string on failure, so
                        // an empty result is the failure test.
                        if (string.IsNullOrEmpty(created))
                        {
                            m_errors.Add("Failed to create test calendar folder");
                            return;
                        }

                        // delete, previously created test folder
                        if (!ZaltaVexCom.BoolResult(gw.DeleteFolder(gid, folderName)))
                        {
                            m_errors.Add("Failed to delete test calendar folder");
                        }
                    }
                    finally
                    {
                        // Runs even when opening the group or creating the folder failed, so the
                        // session ends before Dispose.
                        gw.LogoutUser();
                    }
                }
            }
            catch (Exception e)
            {
                m_errors.Add("Saving folder failed: " + e.Message);
            }
        }

        private void ImapTest(LoginCredentials credentials)
        {
            IMAP.IwImapClient imap = null;
            try
            {
                // The last constructor argument is the negation of ImapTrustCertificate; the
                // client authenticates with SASL PLAIN using the credentials' username and
                // password.
                imap = new IMAP.IwImapClient(IMAP.IwImapClient.ETargetType.ZaltaVex, credentials.Hostname, credentials.ImapPort, credentials.ImapUseTls, !credentials.ImapTrustCertificate)
                {
                    AuthType = IMAP.IwImapClient.AuthenticationType.SaslPlain,
                    UserName = credentials.Username,
                    Password = credentials.Password
                };

                // Connect, login, impersonation of the same user and inbox access are checked in
                // that order; the first failure is recorded and ends the probe.
                if (!imap.Connect())
                {
                    m_errors.Add("Unable to connect to IMAP server");
                    return;
                }

                if (!imap.Login())
                {
                    m_errors.Add("Unable to login to IMAP server");
                    return;
                }

                if (!imap.Impersonate(credentials.Username))
                {
                    m_errors.Add("Unable to impersonate on IMAP server");
                    return;
                }

                if (imap.Folders.Inbox == null)
                {
                    m_errors.Add("Unable to access inbox on IMAP server");
                }
            }
            catch (Exception e)
            {
                m_errors.Add("Unable to read and write to the IMAP server. Error: " + e.Message);
            }
            finally
            {
                // Runs on every path, but only when the client was constructed.
                imap?.Disconnect();
            }
        }
    }
}
