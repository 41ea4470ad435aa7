/*
 * Adapts an Exchange contact to IContact on top of ExVersitItem, keeping the typed contact so its
 * extended properties can be read through GetPropertyValue.
 */
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    public class ExContact : ExVersitItem, IContact
    {
        private Microsoft.Exchange.WebServices.Data.Contact m_contact;

        public ExContact(Microsoft.Exchange.WebServices.Data.Contact contact)
            : base(contact)
        {
            m_contact = contact;
        }

        public Microsoft.Exchange.WebServices.Data.ExtendedPropertyCollection ExtendedProperties => GetPropertyValue<Microsoft.Exchange.WebServices.Data.ExtendedPropertyCollection>(() => m_contact.ExtendedProperties);
    }
}
