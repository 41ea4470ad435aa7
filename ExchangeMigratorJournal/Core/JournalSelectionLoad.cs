/*
 * Wraps loading a domain's saved string selection from the shared journal operator as an
 * asynchronous operation.
 */
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorDefs.Utils;

namespace Zaltavex.ExchangeMigratorJournal.Core {
    public class JournalSelectionLoad : AsyncOperationBase {
        private List<string> m_selection;
        private string m_domainName;

        /// <summary>
        /// Holds null until DoOperation has assigned the loaded list, so read it only after that
        /// step has run.
        /// </summary>
        public List<string> Selection {
            get { return m_selection; }
        }

        public JournalSelectionLoad(string domainName) {
            m_domainName = domainName;
        }

        protected override void DoOperation() {
            m_selection = JournalOperator.Instance.LoadSelection(m_domainName);
        }
    }
}
