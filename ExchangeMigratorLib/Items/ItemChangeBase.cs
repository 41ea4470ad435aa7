using System;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Microsoft.Exchange.WebServices.Data;

using Zaltavex.ZaltavexUtils.Log;


namespace Zaltavex.ExchangeMigratorLib.Items
{
    /// <summary>
    /// This class represents item change
    /// </summary>
    public class ItemChangeBase<ItemType>: IItemChange
        where ItemType : IItem
    {
        private Logger.Helper m_log = new Logger.Helper("ItemChangeBase");
        /// <summary>
        /// New value of Item
        /// </summary>
        public IItem Item { get; private set; }
        /// <summary>
        /// Id of Item
        /// </summary>
        public string Id { get; private set; }
        /// <summary>
        /// Change type
        /// </summary>
        public ChangeType ChangeType { get; private set; }
        /// <summary>
        /// Sets the by ChangeType.
        /// </summary>
        /// <param name="changeType">Type of the change.</param>
        public void SetChangeType(ChangeType changeType)
        {
            // Only the type changes; Item and Id keep their earlier values, so switching to Delete
            // leaves Item set.
            ChangeType = changeType;
        }

        /// <summary>
        /// Inits the delete.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public void InitDelete(string id)
        {
            // A delete carries only the identifier, so consumers must read Id and not expect Item
            // to be set.
            Item = null;
            Id = id;
            ChangeType = ChangeType.Delete;
            m_log.WriteLog(LogLevel.trace, "Initialized as delete change for item ID=" + Id);
        }

        /// <summary>
        /// Inits the create.
        /// </summary>
        /// <param name="change">The change.</param>
        public void InitCreate(object change)
        {
            // The parameter is untyped, so the type is checked here; a null change also fails this
            // test and throws.
            if (change is ItemType)
            {
                ItemType item = (ItemType)change;
                Init(item, ChangeType.Create);
            }
            else
            {
                // Any other type is rejected with NotImplementedException rather than being stored
                // as a create.
                throw new NotImplementedException(typeof(ItemType).Name + " type is required");
            }
        }
        /// <summary>
        /// Inits the update.
        /// </summary>
        /// <param name="change">The change.</param>
        public void InitUpdate(object change)
        {
            // The same check as for a create applies; a null change throws rather than recording
            // an update.
            if (change is ItemType)
            {
                ItemType item = (ItemType)change;
                Init(item, ChangeType.Update);
            }
            else
            {
                throw new NotImplementedException(typeof(ItemType).Name + " type is required");
            }
        }

        /// <summary>
        /// Inits the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="changeType">Type of the change.</param>
        private void Init(ItemType item, ChangeType changeType)
        {
            Item = item;
            // Id is read once from the item here, so a later change to item.Id is not reflected in
            // this change.
            Id = item.Id;
            ChangeType = changeType;

            m_log.WriteLog(LogLevel.trace, string.Format("Initialized as {0} change for item ID={1}", changeType, Id));
        }
    }
}
