/*
 * Groups a list of user addresses by domain for derived asynchronous operations, so that each
 * domain maps to the local names requested under it.
 */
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
            // On null or empty input the dictionary stays null, so derived code must check it
            // before use.
            if (userList == null || userList.Count == 0)
                return;
            m_requestedDomainsAndItemsList = new Dictionary<string, List<string>>();
            foreach (string user in userList)
            {
                string[] addressParts = user.Split('@');
                // Entries with no '@' or with more than one, such as "a@b@c", are logged and
                // skipped.
                if (addressParts.Length != 2)
                {
                    m_log.WriteLog(LogLevel.WARNING, $"Invalid username {user}");
                    continue;
                }
                if (!m_requestedDomainsAndItemsList.ContainsKey(addressParts[1]))
                    m_requestedDomainsAndItemsList.Add(addressParts[1], new List<string>());
                m_requestedDomainsAndItemsList[addressParts[1]].Add(addressParts[0]);
                m_log.WriteLog(LogLevel.DEBUG, $"Added user {addressParts[0]} to domain {addressParts[1]}");
            }
        }

        protected Dictionary<string, List<string>> m_requestedDomainsAndItemsList;
    }
}
