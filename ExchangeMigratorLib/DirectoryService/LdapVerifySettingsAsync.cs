/*
 * Checks the stored LDAP settings by attempting a connection, and turns each failure into an entry
 * in m_errors instead of throwing.
 */
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;

namespace Zaltavex.ExchangeMigratorLib.DirectoryService
{
    public class LdapVerifySettingsAsync : AsyncOperationBase
    {
        protected override void DoOperation()
        {
            // Location, username and password must all be non-empty before any connection is
            // tried; the authentication types are not checked here.
            if (string.IsNullOrEmpty(MigratorSettings.Instance.LdapLocation) ||
                    string.IsNullOrEmpty(MigratorSettings.Instance.LdapUsername) ||
                    string.IsNullOrEmpty(MigratorSettings.Instance.LdapPassword))
            {
                m_errors.Add("Unable to complete request, because some required fields are empty");
                return;
            }
            try
            {
                string localizedErrorMessage;
                LdapAccess.VerifyConnection("LDAP://" + MigratorSettings.Instance.LdapLocation,
                        MigratorSettings.Instance.LdapUsername,
                        MigratorSettings.Instance.LdapPassword,
                        MigratorSettings.Instance.LdapAuthenticationTypes,
                        out localizedErrorMessage);
                // A non-empty localized message from VerifyConnection counts as a failure even
                // when no exception was thrown.
                if (!string.IsNullOrEmpty(localizedErrorMessage))
                {
                    m_errors.Add(localizedErrorMessage);
                }
            }
            catch (System.Exception e)
            {
                m_errors.Add(e.Message);
            }
        }
    }
}
