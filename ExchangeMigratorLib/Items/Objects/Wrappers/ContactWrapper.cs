/*
 * Wraps either an older contact type or a versit-based contact for export, and picks the Exchange
 * properties to load for contacts. On servers up to 2010 SP2 GetPropertySet lists the fields
 * explicitly; newer servers use the shared base set. GetItemBody dispatches on the wrapped item's
 * runtime type, so the constructor used decides which body path runs. The wrapped item lives in
 * the base class field m_item, not in a field of this class.
 */
namespace Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers
{
  using Base;
  using ExchangeMigratorDefs.Interfaces;
  using ExchangeMigratorJournal.Settings;
  using Microsoft.Exchange.WebServices.Data;

  public class ContactWrapper : ItemWrapper
  {
    /// <summary>
    /// Returns an empty collection instead of null when the wrapped item is not an IContact, so
    /// callers can enumerate it without a null check.
    /// </summary>
    public ExtendedPropertyCollection ExtendedProperties { get => m_item is IContact contact ? contact.ExtendedProperties : new ExtendedPropertyCollection(); }

    /// <summary>
    /// The two constructors differ only in the accepted interface and the name passed to the base
    /// class.
    /// </summary>
    public ContactWrapper(IOldContact contact)
      : base(contact, "ContactWrapper-OldContact")
    { }

    public ContactWrapper(IVersitItem contact)
      : base(contact, "ContactWrapper")
    { }

    public static PropertySet GetPropertySet()
    {
      // The comparison relies on the ExchangeVersion enum order, so every version up to and
      // including 2010 SP2 takes the explicit list below.
      if (MigratorSettings.Instance.ExchangeServerVersion <= ExchangeVersion.Exchange2010_SP2)
      {
        // Starts from the first-class properties and adds item and contact fields, plus one
        // extended MAPI property given by tag as a binary array.
        PropertySet l_property_set = new PropertySet(BasePropertySet.FirstClassProperties)
        {
          ItemSchema.DateTimeCreated,
          ItemSchema.DateTimeReceived,
          ItemSchema.DateTimeSent,
          ItemSchema.LastModifiedTime,
          ItemSchema.Categories,
          ItemSchema.Importance,
          ItemSchema.IsDraft,
          ItemSchema.IsFromMe,
          ItemSchema.IsReminderSet,
          ItemSchema.IsResend,
          ItemSchema.IsSubmitted,
          ItemSchema.Subject,
          ItemSchema.Body,
          ItemSchema.Size,
          ItemSchema.InReplyTo,
          ItemSchema.LastModifiedName,
          ItemSchema.HasAttachments,
          ItemSchema.Sensitivity,
          new ExtendedPropertyDefinition(0x3A70, MapiPropertyType.BinaryArray),
          ContactSchema.Birthday,
          ContactSchema.AssistantName,
          ContactSchema.AssistantPhone,
          ContactSchema.BusinessAddressCity,
          ContactSchema.BusinessAddressCountryOrRegion,
          ContactSchema.BusinessAddressPostalCode,
          ContactSchema.BusinessAddressState,
          ContactSchema.BusinessAddressStreet,
          ContactSchema.BusinessFax,
          ContactSchema.BusinessHomePage,
          ContactSchema.BusinessPhone,
          ContactSchema.BusinessPhone2,
          ContactSchema.Callback,
          ContactSchema.CarPhone,
          ContactSchema.Companies,
          ContactSchema.CompanyMainPhone,
          ContactSchema.CompanyName,
          ContactSchema.CompleteName,
          ContactSchema.Department,
          ContactSchema.EmailAddress1,
          ContactSchema.EmailAddress2,
          ContactSchema.EmailAddress3,
          ContactSchema.Generation,
          ContactSchema.GivenName,
          ContactSchema.HomeAddressCity,
          ContactSchema.HomeAddressCountryOrRegion,
          ContactSchema.HomeAddressPostalCode,
          ContactSchema.HomeAddressState,
          ContactSchema.HomeAddressStreet,
          ContactSchema.HomeFax,
          ContactSchema.HomePhone,
          ContactSchema.HomePhone2,
          ContactSchema.Children,
          ContactSchema.ImAddress1,
          ContactSchema.ImAddress2,
          ContactSchema.ImAddress3,
          ContactSchema.Initials,
          ItemSchema.Importance,
          ContactSchema.JobTitle,
          ContactSchema.Isdn,
          ContactSchema.Manager,
          ContactSchema.MiddleName,
          ContactSchema.Mileage,
          ContactSchema.MobilePhone,
          ContactSchema.NickName,
          ContactSchema.OfficeLocation,
          ContactSchema.OtherAddressCity,
          ContactSchema.OtherAddressCountryOrRegion,
          ContactSchema.OtherAddressPostalCode,
          ContactSchema.OtherAddressState,
          ContactSchema.OtherAddressStreet,
          ContactSchema.OtherFax,
          ContactSchema.OtherTelephone,
          ContactSchema.Pager,
          ContactSchema.PostalAddressIndex,
          ContactSchema.PrimaryPhone,
          ContactSchema.Profession,
          ContactSchema.RadioPhone,
          ItemSchema.ReminderDueBy,
          ContactSchema.SpouseName,
          ContactSchema.Surname,
          ContactSchema.Telex,
          ContactSchema.TtyTddPhone,
          ContactSchema.WeddingAnniversary
        };

        // Inside this branch only 2010, 2010 SP1 and 2010 SP2 pass this test, so 2007 SP1 never
        // requests HasPicture.
        if (MigratorSettings.Instance.ExchangeServerVersion > ExchangeVersion.Exchange2007_SP1)
        {
          l_property_set.Add(ContactSchema.HasPicture);
        }

        return l_property_set;
      }

      return ItemWrapper.GetPropertySet();
    }

    public override string GetItemBody()
    {
      // IVersitItem is checked first, so an item that implements both interfaces takes the
      // base-class body; anything else yields an empty string.
      switch (m_item)
      {
        case IVersitItem _:
          return base.GetItemBody();
        case IOldContact oldContact:
          return oldContact.GetEasBody();
        default:
          return string.Empty;
      }
    }
  }
}
