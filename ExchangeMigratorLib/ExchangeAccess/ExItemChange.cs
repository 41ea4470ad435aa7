/*
 * Holds one item change behind IItemChange. The source can be an EWS ItemChange, another
 * ExItemChange being copied, or a bare id for deletes. Item builds a fresh wrapper through
 * ExItem.Create on each read, so it is null for deletes and for items that Create does not map.
 */
using System;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Utils;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
	public class ExItemChange : IItemChange
	{
		#region IChange Members

		public void InitDelete(string id)
		{
			m_item = null;
			Id = id;
			ChangeType = ChangeType.Delete;
		}
		
		public void InitCreate(object change)
		{
			if (change is ItemChange)
			{
				ItemChange itemChange = (ItemChange)change;
				m_item = itemChange.Item;
				ChangeType = itemChange.ChangeType;
				Id = itemChange.ItemId.UniqueId;
			}
            else if (change is ExItemChange)
            {
                ExItemChange exItemChange = (ExItemChange)change;
                // Shares the same EWS item reference as the source change, so no new item is
                // created.
                m_item = exItemChange.m_item;
                ChangeType = exItemChange.ChangeType;
                Id = exItemChange.Id;
            }
            else
			{
				throw new NotImplementedException("ExItemChange requires EWS type ItemChange");
			}
		}

		public void InitUpdate(object change)
		{
			this.InitCreate(change);
			// Runs after InitCreate, so an update always reports Update whatever type the source
			// change had.
			ChangeType = ChangeType.Update;
		}

		#endregion

		#region IItemChange Members

		public IItem Item
		{
			// Each read builds a new wrapper, so two reads do not return the same object.
			get { return null != m_item ? ExItem.Create(m_item) : null; }
		}

		#endregion

		#region Private

		Microsoft.Exchange.WebServices.Data.Item m_item = null;

		#endregion

		#region IChange Members

		public ChangeType ChangeType { get; private set; }
		public string Id { get; private set; }

		#endregion
	}
}
