using System;
using System.Collections.Generic;
using System.Linq;

namespace Zaltavex.ExchangeMigratorLib.MigrationCore.Singletons
{
    /// <summary>
    /// Process-wide singleton. Domains and Items return the live collections, so callers change the
    /// shared state directly.
    /// </summary>
    public class Statistics
    {
        private Dictionary<string, Domain> m_domains = new Dictionary<string, Domain>();
        private List<Item> m_items = new List<Item>();
        
        public Dictionary<string, Domain> Domains
        {
            get { return m_domains; }
        }

        public List<Item> Items
        {
            get { return m_items; }
        }

        /// <summary>
        /// A private constructor leaves Instance as the only way to reach the object.
        /// </summary>
        private Statistics() { }

        public static Statistics Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        /// <summary>
        /// Retrieves item from memory, if it is not exists creates new.
        /// </summary>
        /// <param name="address"> Address of requested item.</param>
        /// <returns>Reference to a requested object.</returns>
        public Item GetItem(string address)
        {
            // Linear search using string.Equals, which is ordinal and case-sensitive, so "A@x" and
            // "a@x" are separate items. A stored item with a null Address makes this throw.
            Item item = m_items.Find(delegate(Item i) { return i.Address.Equals(address); });

            if (item == null)
            {
                // An item is stored on a miss, so later calls with the same address return the
                // same instance.
                m_items.Add(item = new Item(address));
            }

            return item;
        }

        /// <summary>
        /// The explicit static constructor stops the runtime from initializing early. The instance
        /// is created once, thread-safely, on the first Instance access.
        /// </summary>
        private class Nested
        {
            static Nested() { }

            internal static readonly Statistics instance =  new Statistics();
          }

        /// <summary>
        /// Domain structure with statistic information
        /// </summary>
        public class Domain
        {
            
            /// <summary>
            /// Total count of items for migration
            /// </summary>
            private int m_totalItemsCount;

            /// <summary>
            /// List of successfully migrated not duplicated items
            /// </summary>
            private List<string> m_migratedItems = new List<string>();

            /// <summary>
            /// Name of the domain belonging to this structure
            /// </summary>
            private string m_domainName;

            public List<string>MigratedItems
            {
                get { return m_migratedItems; }
            }

            /// <summary>
            /// Fixed at construction, while the migrated count grows as items are added.
            /// </summary>
            public int TotalItemsCount
            {
                get { return m_totalItemsCount; }
            }

            /// <summary>
            /// Derived from the list, so it always equals MigratedItems.Count.
            /// </summary>
            public int MigratedItemsCount
            {
                get { return m_migratedItems.Count; }
            }

            public string Name
            {
                get { return m_domainName; }
            }

            public Domain(string name, int totalItems)
            {
                m_domainName = name;
                m_totalItemsCount = totalItems;
            }
        }

        /// <summary>
        /// Global item statistics
        /// </summary>
        public class Item
        {
            private int m_migratedItems; //finished items with stat information

            /// <summary>
            /// Name of the user belonging to addresss
            /// </summary>
            private string m_address;

            public int MigratedItems
            {
                get { return m_migratedItems; }
                set { m_migratedItems = value; }
            }

            public string Address
            {
                get { return m_address; }
            }

            public Item(string address)
            {
                m_address = address;
            }
        }
    }
}
