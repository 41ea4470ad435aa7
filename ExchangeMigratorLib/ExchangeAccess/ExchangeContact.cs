/*
 * Builds the EAS ApplicationData XML for one EWS contact. The private properties each read one
 * contact field through the inherited GetPropertyValue helper. GetEasBody walks them in a fixed
 * order and hands each value to an EasWriter: plain strings, dates, the home/business/other
 * address, phone, e-mail and IM dictionaries, the complete name, categories, children and finally
 * the body. E-mail entries are turned into strings by the item's Service, which is cast to
 * ExService, so that service must be an ExService. GetSensitivity turns the EWS sensitivity enum
 * into a digit string for the Sensitivity element.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Eas;
using Microsoft.Exchange.WebServices.Data;
using System;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    public class ExOldContact : ExItem, IOldContact
    {
        /// <summary>
        /// Typed copy of the wrapped item, assigned once in the constructor so the accessors can
        /// reach Contact-only members.
        /// </summary>
        private Contact m_contact;

        public ExOldContact(Contact contact) : base(contact)
        {
            m_contact = contact;
        }

        /// <summary>
        /// These are expression-bodied, so GetPropertyValue runs again on every read; a property
        /// used twice in GetEasBody, such as Categories or Birthday, is fetched twice.
        /// </summary>
        private string AssistantName => GetPropertyValue(() => m_contact.AssistantName);
        private DateTime? Birthday => GetPropertyValue(() => m_contact.Birthday);
        private string BusinessHomePage => GetPropertyValue(() => m_contact.BusinessHomePage);
        private StringList Companies => GetPropertyValue(() => m_contact.Companies);
        private string CompanyName => GetPropertyValue(() => m_contact.CompanyName);
        private string Culture => GetPropertyValue(() => m_contact.Culture);
        private string Department => GetPropertyValue(() => m_contact.Department);
        private string DisplayName => GetPropertyValue(() => m_contact.DisplayName);
        private string DisplayTo => GetPropertyValue(() => m_contact.DisplayTo);
        private EmailAddressDictionary EmailAddresses => GetPropertyValue(() => m_contact.EmailAddresses);
        private string Generation => GetPropertyValue(() => m_contact.Generation);
        private string GivenName => GetPropertyValue(() => m_contact.GivenName);
        private StringList Children => GetPropertyValue(() => m_contact.Children);
        private ImAddressDictionary ImAddress => GetPropertyValue(() => m_contact.ImAddresses);
        private string JobTitle => GetPropertyValue(() => m_contact.JobTitle);
        private string Manager => GetPropertyValue(() => m_contact.Manager);
        private string MiddleName => GetPropertyValue(() => m_contact.MiddleName);
        private string Mileage => GetPropertyValue(() => m_contact.Mileage);
        private string NickName => GetPropertyValue(() => m_contact.NickName);
        private string OfficeLocation => GetPropertyValue(() => m_contact.OfficeLocation);
        private PhoneNumberDictionary PhoneNumbers => GetPropertyValue(() => m_contact.PhoneNumbers);
        private PhysicalAddressDictionary PhysicalAddresses => GetPropertyValue(() => m_contact.PhysicalAddresses);
        private string Profession => GetPropertyValue(() => m_contact.Profession);
        private string SpouseName => GetPropertyValue(() => m_contact.SpouseName);
        private string Surname => GetPropertyValue(() => m_contact.Surname);
        private DateTime? WeddingAnniversary => GetPropertyValue(() => m_contact.WeddingAnniversary);
        private CompleteName CompleteName => GetPropertyValue(() => m_contact.CompleteName);
        private ExtendedPropertyCollection ExtendedProperties => GetPropertyValue(() => m_contact.ExtendedProperties);
        private Sensitivity Sensitivity => GetPropertyValue(() => m_contact.Sensitivity);
        private MessageBody Body => GetPropertyValue(() => m_contact.Body);
        private StringList Categories => GetPropertyValue(() => m_contact.Categories);

        /// <summary>
        /// Returns an empty string when no contact is wrapped. Otherwise it returns the serialized
        /// ApplicationData element, with child elements in the order the calls below are made.
        /// </summary>
        public string GetEasBody()
        {
            if (m_contact == null)
            {
                return string.Empty;
            }

            // Elements written without a prefix argument use the "Contacts" prefix given here; the
            // few calls that pass "Contacts2" put their element under that prefix instead.
            EasWriter wr = new EasWriter("Contacts");
            // Closed by the final CloseElement just before ToString; every OpenElement in between
            // must be closed before that point, or the elements would nest wrongly.
            wr.OpenElement("ApplicationData");
            if (WeddingAnniversary.HasValue)
            {
                if (WeddingAnniversary.HasValue)
                {
                    // Dates are formatted by ProtocolUtils.GetEasDateZulu; a null date writes no
                    // Anniversary element at all.
                    wr.AddElementWithDefaultPrefix("Anniversary", Zaltavex.ExchangeMigratorLib.Protocols.ProtocolUtils.GetEasDateZulu(WeddingAnniversary.Value));
                }
            }

            wr.WriteStringValue(AssistantName, "AssistantName");
            if (Birthday.HasValue)
            {
                if (Birthday.HasValue)
                {
                    wr.AddElementWithDefaultPrefix("Birthday", Zaltavex.ExchangeMigratorLib.Protocols.ProtocolUtils.GetEasDateZulu(Birthday.Value));
                }
            }

            wr.WriteStringValue(BusinessHomePage, "WebPage");
            wr.WriteStringList(Companies, "Company");
            wr.WriteStringValue(CompanyName, "CompanyName");
            wr.WriteStringValue(GivenName, "FirstName");
            wr.WriteStringValue(Surname, "LastName");
            wr.WriteStringValue(MiddleName, "MiddleName");
            wr.WriteStringValue(Mileage, "Mileage");
            wr.WriteStringValue(NickName, "NickName");
            wr.WriteStringValue(OfficeLocation, "OfficeLocation");
            wr.WriteStringValue(Profession, "Profession");
            wr.WriteStringValue(SpouseName, "SpouseName");
            wr.WriteStringValue(Subject, "Subject");
            // Only the manager and the Contacts2 name and IM elements below use the second prefix.
            wr.WriteStringValue("Contacts2", Manager, "ManagerName");
            wr.WriteStringValue(Department, "Department");
            wr.WriteStringValue(JobTitle, "JobTitle");
            wr.WriteStringValue(BusinessHomePage, "BusinessHomePage");
            wr.WriteStringValue(Culture, "Culture");
            wr.WriteStringValue(DisplayTo, "DisplayTo");
            wr.WriteStringValue(Generation, "Generation");
            // Only the Home, Business and Other keys are written. The physicalEntry local is
            // reused for each lookup, and a missing key writes no address element.
            if (this.PhysicalAddresses.TryGetValue(PhysicalAddressKey.Home, out var physicalEntry))
            {
                wr.WritePhysicalAddress("HomeAddress", physicalEntry);
            }

            if (this.PhysicalAddresses.TryGetValue(PhysicalAddressKey.Business, out physicalEntry))
            {
                wr.WritePhysicalAddress("BusinessAddress", physicalEntry);
            }

            if (this.PhysicalAddresses.TryGetValue(PhysicalAddressKey.Other, out physicalEntry))
            {
                wr.WritePhysicalAddress("OtherAddress", physicalEntry);
            }

            // Always written, because GetSensitivity falls back to "0" for values it doesn't map.
            wr.WriteStringValue(GetSensitivity(this.Sensitivity), "Sensitivity");

            // The dictionary is read once and probed per key; each key that is present becomes one
            // element, so a contact with only a mobile number yields just MobileTelephoneNumber.
            var phoneNumber = this.PhoneNumbers;
            if (phoneNumber.TryGetValue(PhoneNumberKey.AssistantPhone, out string text))
            {
                wr.AddElementWithDefaultPrefix("AssistantTelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.BusinessFax, out text))
            {
                wr.AddElementWithDefaultPrefix("BusinessFaxTelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.BusinessPhone, out text))
            {
                wr.AddElementWithDefaultPrefix("BusinessTelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.BusinessPhone2, out text))
            {
                wr.AddElementWithDefaultPrefix("Business2TelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.Callback, out text))
            {
                wr.AddElementWithDefaultPrefix("CallbackTelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.CarPhone, out text))
            {
                wr.AddElementWithDefaultPrefix("CarTelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.CompanyMainPhone, out text))
            {
                wr.AddElementWithDefaultPrefix("CompanyMainTelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.HomeFax, out text))
            {
                wr.AddElementWithDefaultPrefix("HomeFaxTelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.HomePhone, out text))
            {
                wr.AddElementWithDefaultPrefix("HomeTelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.HomePhone2, out text))
            {
                wr.AddElementWithDefaultPrefix("Home2TelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.Isdn, out text))
            {
                wr.AddElementWithDefaultPrefix("IsdnTelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.MobilePhone, out text))
            {
                wr.AddElementWithDefaultPrefix("MobileTelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.OtherFax, out text))
            {
                wr.AddElementWithDefaultPrefix("OtherFaxNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.OtherTelephone, out text))
            {
                wr.AddElementWithDefaultPrefix("OtherTelephoneNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.Pager, out text))
            {
                wr.AddElementWithDefaultPrefix("PagerNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.PrimaryPhone, out text))
            {
                wr.AddElementWithDefaultPrefix("PrimaryNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.RadioPhone, out text))
            {
                wr.AddElementWithDefaultPrefix("RadioNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.Telex, out text))
            {
                wr.AddElementWithDefaultPrefix("TelexNumber", text);
            }

            if (phoneNumber.TryGetValue(PhoneNumberKey.TtyTddPhone, out text))
            {
                wr.AddElementWithDefaultPrefix("TtyTddNumber", text);
            }

            // Slots 1 to 3 are each resolved to a string by ExService.ResolveAddress; the cast
            // throws InvalidCastException if Service is some other type.
            var emailAddresses = EmailAddresses;
            if (emailAddresses.TryGetValue(EmailAddressKey.EmailAddress1, out EmailAddress email))
            {
                wr.AddElementWithDefaultPrefix("Email1Address", ((ExService)Service).ResolveAddress(email));
            }

            if (emailAddresses.TryGetValue(EmailAddressKey.EmailAddress2, out email))
            {
                wr.AddElementWithDefaultPrefix("Email2Address", ((ExService)Service).ResolveAddress(email));
            }

            if (emailAddresses.TryGetValue(EmailAddressKey.EmailAddress3, out email))
            {
                wr.AddElementWithDefaultPrefix("Email3Address", ((ExService)Service).ResolveAddress(email));
            }

            // All eight name parts are written only when CompleteName is non-null; NickName goes
            // under Contacts2, the rest under the default prefix.
            var completeName = CompleteName;
            if (completeName != null)
            {
                wr.AddElementWithDefaultPrefix("GivenName", completeName.GivenName);
                wr.AddElementWithDefaultPrefix("MiddleName", completeName.MiddleName);
                wr.AddElement("Contacts2", "NickName", completeName.NickName);
                wr.AddElementWithDefaultPrefix("Suffix", completeName.Suffix);
                wr.AddElementWithDefaultPrefix("Surname", completeName.Surname);
                wr.AddElementWithDefaultPrefix("Initials", completeName.Initials);
                wr.AddElementWithDefaultPrefix("CompleteName", completeName.FullName);
                wr.AddElementWithDefaultPrefix("Title", completeName.Title);
            }

            // IM slots 1 to 3 map to IMAddress, IMAddress2 and IMAddress3, all under Contacts2; a
            // missing slot writes nothing.
            var imAddresses = ImAddress;
            if (imAddresses.TryGetValue(ImAddressKey.ImAddress1, out string imText))
            {
                wr.AddElement("Contacts2", "IMAddress", imText);
            }

            if (imAddresses.TryGetValue(ImAddressKey.ImAddress2, out imText))
            {
                wr.AddElement("Contacts2", "IMAddress2", imText);
            }

            if (imAddresses.TryGetValue(ImAddressKey.ImAddress3, out imText))
            {
                wr.AddElement("Contacts2", "IMAddress3", imText);
            }

            // Each list becomes a container with one child per string, for example Categories
            // holding two Category elements. The container is skipped entirely when the list is
            // null.
            if (Categories != null)
            {
                wr.OpenElement("Categories");
                wr.WriteStringList(Categories, "Category");
                wr.CloseElement();
            }

            if (Children != null)
            {
                wr.OpenElement("Children");
                wr.WriteStringList(Children, "Child");
                wr.CloseElement();
            }

            wr.WriteStringValue(SpouseName, "Spouse");
            // The body is written last, inside ApplicationData, before the outer element is
            // closed.
            wr.WriteBody(Body);

            wr.CloseElement();

            return wr.ToString();
        }

        /// <summary>
        /// Normal, Personal, Private and Confidential map to "0" to "3"; for example, Private
        /// yields "2". Any other value returns "0", the same as Normal.
        /// </summary>
        private static string GetSensitivity(Sensitivity sensitivity)
        {
            switch (sensitivity)
            {
                case Sensitivity.Normal:
                    return "0";
                case Sensitivity.Personal:
                    return "1";
                case Sensitivity.Private:
                    return "2";
                case Sensitivity.Confidential:
                    return "3";
            }

            return "0";
        }
    }
}
