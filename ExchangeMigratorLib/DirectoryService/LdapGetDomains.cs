/*
 * Checks that the configured LDAP connection returns at least one domain, recording an error when
 * the list is empty and finishing with no errors otherwise. Exceptions from connecting or querying
 * are not caught in DoOperation.
 */
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.DirectoryService
{
    public class LdapGetDomains : AsyncOperationBase
    {
        protected override void DoOperation()
        {
            LdapAccess ldapAccess = new LdapAccess("LDAP://" + MigratorSettings.Instance.LdapLocation,
                    MigratorSettings.Instance.LdapUsername,
                    MigratorSettings.Instance.LdapPassword,
                    MigratorSettings.Instance.LdapAuthenticationTypes);
            List<MigratedDomain> domains = ldapAccess.GetDomains();
            if (domains.Count == 0)
            {
                m_errors.Add("Domains not found!");
                return;
            }
        }
    }
}
