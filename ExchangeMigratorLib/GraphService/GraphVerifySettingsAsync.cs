/*
 * Tests a client id, secret and tenant as an asynchronous operation. Empty fields are reported
 * without any network call; otherwise GraphAccess.VerifyConnection runs a small domains request,
 * and any exception it throws is recorded in m_errors.
 */
using Zaltavex.ExchangeMigratorDefs.Utils;
using System;

namespace Zaltavex.ExchangeMigratorLib.GraphService
{
    public class GraphVerifySettingsAsync : AsyncOperationBase
    {
        private string m_clientId;
        private string m_clientSecret;
        private string m_tenant;

        public GraphVerifySettingsAsync(string clientId, string clientSecret, string tenant)
        {
            m_clientId = clientId;
            m_clientSecret = clientSecret;
            m_tenant = tenant;
        }


        protected override void DoOperation()
        {
            if(string.IsNullOrEmpty(m_clientId) || string.IsNullOrEmpty(m_clientSecret) || string.IsNullOrEmpty(m_tenant))
            {
                m_errors.Add("Unable to complete request, because some required fields are empty");
                return;
            }
            
            try
            {
                GraphAccess.VerifyConnection(m_clientId, m_clientSecret, m_tenant);
            }
            catch (Exception x)
            {
                // x.ToString() includes the exception type and stack trace and, for a failed Wait,
                // the inner exceptions too.
                m_errors.Add(x.ToString());
                return;
            }
        }
    }
}
