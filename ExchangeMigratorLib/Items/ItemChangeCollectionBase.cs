using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.Items
{
    /// <summary>
    /// Builds delete, create and update changes for items of one type and appends each to the
    /// inherited m_itemList in call order.
    /// </summary>
    public class ItemChangeCollectionBase<IItemType> : ChangeCollectionBase<ItemChangeBase<IItemType>>
        where IItemType : IItem
    {
        /// <summary>
        /// Starts empty, so an empty dictionary leaves SyncState as an empty string.
        /// </summary>
        private string m_syncState = string.Empty;


        /// <summary>
        /// Gets the synchronize state.
        /// </summary>
        /// <value>
        /// The synchronize state.
        /// </value>
        public override string SyncState
        {
            get
            {
                return m_syncState;
            }
        }
        private bool m_moreChangesAvailable;
        /// <summary>
        /// Gets a value indicating whether [more changes available].
        /// </summary>
        /// <value>
        /// <c>true</c> if [more changes available]; otherwise, <c>false</c>.
        /// </value>
        public override bool MoreChangesAvailable { get { return m_moreChangesAvailable; } }
        /// <summary>
        /// Sets the more available.
        /// </summary>
        public void SetMoreAvailable()
        {
            // Nothing in this class clears the flag again once it is set.
            m_moreChangesAvailable = true;
        }

        /// <summary>
        /// Adds the deleted item.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public void AddDeletedItem(string id)
        {
            ItemChangeBase<IItemType> change = new ItemChangeBase<IItemType>();
            change.InitDelete(id);
            m_itemList.Add(change);
        }

        /// <summary>
        /// Adds the new item.
        /// </summary>
        /// <param name="imapItem">The imap item.</param>
        public void AddNewItem(IItemType imapItem)
        {
            ItemChangeBase<IItemType> change = new ItemChangeBase<IItemType>();
            // A null item throws from InitCreate before anything is added to the list.
            change.InitCreate(imapItem);
            m_itemList.Add(change);
        }

        /// <summary>
        /// Adds the modified item.
        /// </summary>
        /// <param name="imapItem">The imap item.</param>
        public void AddModifiedItem(IItemType imapItem)
        {
            ItemChangeBase<IItemType> change = new ItemChangeBase<IItemType>();
            change.InitUpdate(imapItem);
            m_itemList.Add(change);
        }

        /// <summary>
        /// Sets the synchronize state.
        /// </summary>
        /// <param name="newSyncState">New state of the synchronize.</param>
        public void SetSyncState(Dictionary<string, string> newSyncState)
        {
            foreach (KeyValuePair<string, string> item in newSyncState)
            {
                // Each call appends and never clears, so {a:1, b:2} adds "a-1|b-2|", in the
                // dictionary's enumeration order.
                m_syncState += item.Key + "-" + item.Value + "|";
            }
        }
    }
}
