using System.Collections.Generic;
using System.Collections;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.Items
{
    /// <summary>
    /// The collection is its own enumerator: GetEnumerator resets and returns this. Only one
    /// enumeration can run at a time, so nested or concurrent loops over the same instance share
    /// m_enumeratorKey.
    /// </summary>
    public abstract class ChangeCollectionBase<IChangeType> : IChangeCollection<IChangeType>
        where IChangeType : IChange, new()
    {
        /// <summary>
        /// -1 means before the first item. Current is valid only after MoveNext has returned true.
        /// At -1 or at Count, the list indexer throws ArgumentOutOfRangeException.
        /// </summary>
        private int m_enumeratorKey = -1;
        /// <summary>
        /// The item list
        /// </summary>
        protected List<IChangeType> m_itemList = new List<IChangeType>();
        /// <summary>
        /// The old synchronize state
        /// </summary>
        protected string m_oldSyncState = null;

        /// <summary>
        /// Gets the synchronize state.
        /// </summary>
        /// <value>
        /// The synchronize state.
        /// </value>
        public abstract string SyncState { get; }
        /// <summary>
        /// Gets a value indicating whether [more changes available].
        /// </summary>
        /// <value>
        /// <c>true</c> if [more changes available]; otherwise, <c>false</c>.
        /// </value>
        public abstract bool MoreChangesAvailable { get; }
        /// <summary>
        /// Gets the <see cref="IChangeType"/> with the specified key.
        /// </summary>
        /// <value>
        /// The <see cref="IChangeType"/>.
        /// </value>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public IChangeType this[int key]
        {
            get { return m_itemList[key]; }
        }
        /// <summary>
        /// Gets a value indicating whether [properties loaded].
        /// </summary>
        /// <value>
        /// <c>true</c> if [properties loaded]; otherwise, <c>false</c>.
        /// </value>
        public bool PropertiesLoaded { get { return true; } }
        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public int Count { get { return m_itemList.Count; } }
        /// <summary>
        /// Gets the element in the collection at the current position of the enumerator.
        /// </summary>
        /// <value>
        /// The current.
        /// </value>
        /// <returns>
        /// The element in the collection at the current position of the enumerator.
        /// </returns>
        public IChangeType Current
        {
            get { return this[m_enumeratorKey]; }
        }
        /// <summary>
        /// Gets the current.
        /// </summary>
        /// <value>
        /// The current.
        /// </value>
        /// <returns>
        /// The element in the collection at the current position of the enumerator.
        /// </returns>
        object IEnumerator.Current
        {
            get { return Current; }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {

        }
        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.Generic.IEnumerator`1" /> that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<IChangeType> GetEnumerator()
        {
            // Resetting here makes each foreach start from the first item, even if an earlier loop
            // stopped partway.
            Reset();
            return (this);
        }
        /// <summary>
        /// Advances the enumerator to the next element of the collection.
        /// </summary>
        /// <returns>
        /// true if the enumerator was successfully advanced to the next element; false if the enumerator has passed the end of the collection.
        /// </returns>
        public bool MoveNext()
        {
            // Keeps counting past the end, so calls after the first false also return false until
            // Reset. For example, with Count 2 the results are true (0), true (1), then false (2).
            this.m_enumeratorKey++;
            return (m_enumeratorKey < Count);
        }
        /// <summary>
        /// Sets the enumerator to its initial position, which is before the first element in the collection.
        /// </summary>
        public void Reset()
        {
            m_enumeratorKey = -1;
        }
        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator" /> object that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            Reset();
            return (this);
        }
    }
}
