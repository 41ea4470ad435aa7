using System;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorJournal.Settings;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers.Base
{
    /// <summary>
    /// Class is base for item wrappers
    /// Item wrapping is provided to eliminate problematic and multiversion exchange outlook item hacking
    /// </summary>
    public class ItemWrapper
    {
	    /// <summary>
	    /// Set once in the constructor from the wrapped item; subclasses use these without null
	    /// checks.
	    /// </summary>
	    protected IService m_service;
	    protected Helper m_log;
	    protected IItem m_item;

	    /// <summary>
	    /// Creates Item wrapping instance
	    /// </summary>
	    /// <param name="item">Item to wrap</param>
	    public ItemWrapper(IItem item, string logName)
	    {
		    m_log = new Helper(logName);
		    m_item = item;
		    m_service = m_item.Service;
	    }

	    /// <summary>
	    /// Starts from IdOnly, so every other property a wrapper reads has to be listed here or
	    /// added by the subclass's own GetPropertySet.
	    /// </summary>
	    public static PropertySet GetPropertySet()
	    {
		    // Base Item.
		    PropertySet ret = new PropertySet(BasePropertySet.IdOnly)
		    {
			    ItemSchema.MimeContent,
			    ItemSchema.HasAttachments,
			    ItemSchema.Attachments,
			    ItemSchema.DateTimeCreated,
			    ItemSchema.DateTimeReceived,
						ItemSchema.IsDraft,
			    ItemSchema.IsResend,
			    ItemSchema.Subject,
			    ItemSchema.Size
		    };

		    if (MigratorSettings.Instance.ExchangeServerVersion >= ExchangeVersion.Exchange2010_SP1)
		    {
			    ret.Add(ItemSchema.MimeContent);
		    }

		    return (ret);
	    }

	    /// <summary>
	    /// Returns whether will be this item imported or not
	    /// </summary>
	    /// <param name="statusMsg"></param>
	    /// <returns>true - skip, false - import propriately</returns>
	    public virtual bool SkipItem(out string statusMsg)
	    {
		    //default initialization for not supported
		    if (m_item is IVersitItem versitItem)
		    {
			    return versitItem.SkipItem(out statusMsg);
		    }

		    statusMsg = String.Empty;
		    return false;
	    }

	    /// <summary>
	    /// Returns wrapped item body
	    /// </summary>
	    /// <returns></returns>
	    public virtual string GetItemBody()
	    {
		    if (m_item is IVersitItem versitItem)
		    {
				return versitItem.GetVersit();
			}

		    throw new NotImplementedException("GetItemBody() is implemented for versit items only");
	    }

	    /// <summary>
	    /// Loads item from data
	    /// </summary>
	    public virtual void Load()
	    {
		    //default empty value for not supported
	    }
    }
}
