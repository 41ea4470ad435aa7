/*
 * Checks the stored IMAP settings by connecting to the configured host as target type Kerio and
 * logging in with master authentication. Each problem is recorded as text in m_errors. An empty
 * host or an empty master password stops the check before any connection is made. Once the client
 * is built, the finally block always logs out and disconnects.
 */
using Zaltavex.ExchangeMigratorJournal.Settings;
using static Zaltavex.ZaltavexUtils.Log.Logger;

namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    public class ImapVerifySettingsAsync : Zaltavex.ExchangeMigratorDefs.Utils.AsyncOperationBase
    {
        private readonly Helper m_log = new Helper("ImapVerifySettingsAsync");

        protected override void DoOperation()
        {
            if (string.IsNullOrEmpty(MigratorSettings.Instance.KerioHost) ||
                string.IsNullOrEmpty(MigratorSettings.Instance.ImapMasterPassword))
            {
                m_log.WriteLog(ZaltavexUtils.Log.LogLevel.Error,
                    $"Unable to complete request, because some required fields are empty");
                m_errors.Add("Unable to complete request, because some required fields are empty");
                return;
            }

            // validate is the inverse of KerioImapAlwaysTrust, so turning that setting on disables
            // server certificate validation. A successful Connect also registers the client with
            // the idle thread, and Disconnect in the finally block undoes that.
            var imapClient = new IwImapClient(IwImapClient.ETargetType.Kerio, MigratorSettings.Instance.KerioHost,
                MigratorSettings.Instance.KerioImapPort, MigratorSettings.Instance.KerioImapUseTls,
                !MigratorSettings.Instance.KerioImapAlwaysTrust)
            {
                AuthType = IwImapClient.AuthenticationType.MasterAuth,
                Password = MigratorSettings.Instance.ImapMasterPassword
            };

            try
            {
                m_log.WriteLog(ZaltavexUtils.Log.LogLevel.Info,
                    $"Connecting and login to Kerio Connect IMAP at {MigratorSettings.Instance.KerioHost} using master authentication");
                if (!imapClient.Connect())
                {
                    m_log.WriteLog(ZaltavexUtils.Log.LogLevel.Error,
                        $"Attempt to connect to Kerio Connect IMAP failed");
                    m_errors.Add("Unable to connect to Kerio Connect");
                    return;
                }

                // With MasterAuth, Login performs the challenge-response exchange immediately, so
                // false here means that exchange did not succeed.
                if (!imapClient.Login())
                {
                    m_log.WriteLog(ZaltavexUtils.Log.LogLevel.Error,
                        $"Attempt to login to Kerio Connect IMAP failed");
                    m_errors.Add("Master authentication failed");
                    return;
                }

                m_log.WriteLog(ZaltavexUtils.Log.LogLevel.Info,
                    $"Successfuly logged in Kerio Connect IMAP");
            }
            catch (System.Exception e)
            {
                // Exceptions from Connect or Login are added to the errors as their plain message
                // text.
                m_errors.Add(e.Message);
                m_log.WriteLog(ZaltavexUtils.Log.LogLevel.Error,
                    $"Failed to login to Kerio Connect IMAP. Error: {e.Message}");
            }
            finally
            {
                // Logout and Disconnect each do nothing when the connection is not open, so this
                // also runs cleanly after a failed connect. The inner catch keeps cleanup errors
                // from escaping the operation.
                try
                {
                    imapClient.Logout();
                    imapClient.Disconnect();
                }
                catch (System.Exception e)
                {
                    m_log.WriteLog(ZaltavexUtils.Log.LogLevel.Error, $"Attempt to logout and disconnect from IMAP failed. Error: {e.Message}");
                }

                imapClient = null;
            }
        }
    }
}
