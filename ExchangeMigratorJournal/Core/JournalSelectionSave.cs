/*
 * Wraps saving a domain's string selection through the shared journal operator as an asynchronous
 * operation. The constructor stores the list reference without copying it, so changes made to that
 * list before DoOperation runs reach the save.
 */
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorDefs.Utils;

namespace Zaltavex.ExchangeMigratorJournal.Core {
    public class JournalSelectionSave : AsyncOperationBase {
        private List<string> m_selection;
        private string m_domainName;

        public JournalSelectionSave(string domainName, List<string> selection) {
            m_selection = selection;
            m_domainName = domainName;
        }

        protected override void DoOperation() {
            JournalOperator.Instance.SaveSelection(m_domainName, m_selection);
        }
    }
}
