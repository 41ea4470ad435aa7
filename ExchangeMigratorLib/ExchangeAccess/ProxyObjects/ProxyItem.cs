/*
 * Keeps one search hit as an untyped object, fixed at construction, so code reading FoundItem must
 * cast it itself.
 */
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess.ProxyObjects
{
    public class ProxyItem
    {
        private object m_foundItem;

        public object FoundItem
        {
            get { return m_foundItem; }
        }

        public ProxyItem(object foundItem)
        {
            m_foundItem = foundItem;
        }
    }
}
