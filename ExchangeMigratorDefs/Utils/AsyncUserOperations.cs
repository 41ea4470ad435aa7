using Zaltavex.ZaltavexUtils.Log;
using System;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    public abstract class AsyncUserOperationBase : AsyncOperationBase
    {
        protected Logger.Helper m_log = new Logger.Helper("AsyncUserOperationBase");

        public AsyncUserOperationBase(List<string> userList)
        {
            if (userList == null || userList.Count == 0)
                return;
            m_requestedDomainsAndItemsList = new Dictionary<string, List<string>>();
            foreach (string user in userList)
            {
                string[] userParams = user.Split('@');
                if (userParams.Length != 2)
                {
                    m_log.WriteLog(LogLevel.WARNING, $"Invalid username {user}");
                    continue;
                }
                if (!m_requestedDomainsAndItemsList.ContainsKey(userParams[1]))
                    m_requestedDomainsAndItemsList.Add(userParams[1], new List<string>());
                m_requestedDomainsAndItemsList[userParams[1]].Add(userParams[0]);
                m_log.WriteLog(LogLevel.DEBUG, $"Added user {userParams[0]} to domain {userParams[1]}");
            }
        }

        protected Dictionary<string, List<string>> m_requestedDomainsAndItemsList;
    }
}
