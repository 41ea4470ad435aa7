/*
 * Wraps a contact group so it can be exported as vCard 4.0 text and fetched from Exchange with the
 * right properties. GetItemBody writes fixed header lines, then optional name and timestamps, a
 * CLASS line, one MEMBER line per member, and END. GetPropertySet starts from the base item set
 * and changes it by the configured server version.
 */
namespace Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers
{
  using Base;
  using ExchangeMigratorDefs.Interfaces;
  using ExchangeMigratorJournal.Settings;
  using Protocols;
  using Microsoft.Exchange.WebServices.Data;
  using System.Text;
  using System.Xml.Serialization;

  public class ContactGroupWrapper : ItemWrapper
  {
    private IContactGroup m_contactGroup;

    public ContactGroupWrapper(IContactGroup contactGroup)
      : base(contactGroup, "ContactGroupWrapper")
    {
      m_contactGroup = contactGroup;
    }

    /// <summary>
    /// Builds the card line by line with AppendLine, so each property ends with the platform
    /// newline.
    /// </summary>
    public override string GetItemBody()
    {
      StringBuilder l_vcard = new StringBuilder();
      l_vcard.AppendLine("BEGIN:VCARD");
      l_vcard.AppendLine("VERSION:4.0");
      l_vcard.AppendLine("PRODID:-//ZaltaVex//Exchange Migrator//EN");
      l_vcard.AppendLine("KIND:group");

      if (!string.IsNullOrEmpty(m_contactGroup.Subject))
      {
        l_vcard.AppendLine("FN:" + m_contactGroup.Subject);
      }

      if (m_contactGroup.DateTimeCreated.HasValue)
      {
        l_vcard.AppendLine("CREATED:" + ProtocolUtils.GetVersitDateZulu(m_item.DateTimeCreated.Value));
      }

      if (m_contactGroup.LastModifiedTime.HasValue)
      {
        l_vcard.AppendLine("LAST-MODIFIED:" + ProtocolUtils.GetVersitDateZulu(m_contactGroup.LastModifiedTime.Value));
      }

      // The sensitivity enum name is upper-cased, so Private becomes CLASS:PRIVATE.
      l_vcard.AppendLine("CLASS:" + m_contactGroup.Sensitivity.ToString().ToUpper());

      // A null member list is replaced by an empty collection, so the card then has no MEMBER
      // lines.
      foreach (GroupMember l_member in m_contactGroup.Members ?? new GroupMemberCollection())
      {
        // Without a display name only the mailto URI is written; with name N and address A the
        // line reads MEMBER;CN=N:mailto:A.
        if (string.IsNullOrEmpty(l_member.AddressInformation.Name))
        {
          l_vcard.AppendLine("MEMBER:mailto:" + l_member.AddressInformation.Address);
        }
        else
        {
          l_vcard.AppendLine("MEMBER;CN=" + l_member.AddressInformation.Name + ":mailto:" + l_member.AddressInformation.Address);
        }
      }

      l_vcard.AppendLine("END:VCARD");

      return l_vcard.ToString();
    }

    public static PropertySet GetPropertySet()
    {
      PropertySet l_property_set = ItemWrapper.GetPropertySet();
      // For 2007 SP1 the MIME content is dropped and an extended Address-set property is requested
      // instead; the 2010 to 2013 SP1 versions request Members; any other version keeps the base
      // set.
      switch (MigratorSettings.Instance.ExchangeServerVersion)
      {
        case ExchangeVersion.Exchange2007_SP1:
          l_property_set.Remove(ItemSchema.MimeContent);
          l_property_set.Add(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x8054, MapiPropertyType.BinaryArray));
          break;
        case ExchangeVersion.Exchange2010:
        case ExchangeVersion.Exchange2010_SP1:
        case ExchangeVersion.Exchange2010_SP2:
        case ExchangeVersion.Exchange2013:
        case ExchangeVersion.Exchange2013_SP1:
          l_property_set.Add(ContactGroupSchema.Members);
          break;
      }

      return l_property_set;
    }
  }
}
