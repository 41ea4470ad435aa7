/*
 * Carries one page of search hits plus the paging state needed to request the next page.
 */
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess.ProxyObjects
{
    public class SearchResult <T>
    {
        private List<T> m_foundObjects = new List<T>();
        public List<T> FoundObjects
        {
            get { return m_foundObjects; }
        }

        public bool MoreAvailable
        {
            get;
            set;
        }

        public int Offset
        {
            get;
            set;
        }

        /// <summary>
        /// Keeps the caller's list itself, not a copy; a null argument leaves FoundObjects null.
        /// </summary>
        public SearchResult(List<T> foundObjects)
        {
            m_foundObjects = foundObjects;
        }
    }
}
