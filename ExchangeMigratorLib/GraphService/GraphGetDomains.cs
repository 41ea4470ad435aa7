/*
 * Checks, as an asynchronous operation, that the credentials stored in MigratorSettings reach the
 * directory and list at least one domain, recording an error when the list is empty; exceptions
 * from GraphAccess propagate out of DoOperation.
 */
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.GraphService
{
    public class GraphGetDomains : AsyncOperationBase
    {
        protected override void DoOperation()
        {
            GraphAccess graphAccess = new GraphAccess(MigratorSettings.Instance.Office365ClientId, MigratorSettings.Instance.Office365ClientSecret, MigratorSettings.Instance.Office365Tenant);
            List<MigratedDomain> domains = graphAccess.GetDomains();
            if(domains.Count == 0)
            {
                m_errors.Add("Domains not found!");
            }
        }
    }
}
