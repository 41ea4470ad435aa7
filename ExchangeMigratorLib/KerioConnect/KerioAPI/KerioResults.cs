/*
 * JSON-RPC reply shapes deserialized with Newtonsoft.Json. A generic envelope holds a result or an
 * error, and a wrapper holds one page of a list plus a total. Result records cover login, domain
 * settings, domains, groups, resources, mailing lists and their members, and contact cards with
 * their e-mail addresses, phone numbers, postal addresses and photo. Each property maps to one
 * JSON key through its JsonProperty attribute.
 */
namespace Zaltavex.ExchangeMigratorLib.KerioConnect.KerioAPI
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    /// <summary>A JSON-RPC 2.0 reply: a result or an error.</summary>
    public class Response<T>
    {
        /// <summary>
        /// When the reply carries an error and no "result" key, Result keeps default(T), so callers
        /// check Error as well.
        /// </summary>
        [JsonProperty("result")] public T Result { get; set; }
        [JsonProperty("error")] public Error Error { get; set; }
    }

    public class GetResultsList<T>
    {
        /// <summary>
        /// The initializer leaves an empty list when the "list" key is absent. An explicit JSON
        /// null still sets it to null.
        /// </summary>
        [JsonProperty("list")] public List<T> ItemList { get; set; } = new List<T>();
        /// <summary>
        /// A plain int that stays 0 when the key is absent; it is not derived from ItemList.Count.
        /// </summary>
        [JsonProperty("totalItems")] public int TotalItems { get; set; }
    }

    public class LoginResult
    {
        /// <summary>
        /// The session token returned by login.
        /// </summary>
        [JsonProperty("token")] public string Token { get; set; }
    }

    public class DomainsSettingsResult
    {
        [JsonProperty("setting")] public DomainsSetting Setting { get; set; }
    }

    public class DomainsSetting
    {
        /// <summary>
        /// Stays false when the reply omits the setting.
        /// </summary>
        [JsonProperty("publicFoldersPerDomain")] public bool PublicFoldersPerDomain { get; set; }
    }

    public class DomainResult
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
    }

    public class GroupResult
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        /// <summary>
        /// No initializer, so this is null when the key is absent, unlike GetResultsList.ItemList.
        /// </summary>
        [JsonProperty("emailAddresses")] public List<string> EmailAddresses { get; set; }
    }

    public class ResourceResult
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        /// <summary>"Room" or "Equipment".</summary>
        [JsonProperty("type")] public string Type { get; set; }
        /// <summary>
        /// Stays false when the key is absent.
        /// </summary>
        [JsonProperty("isEnabled")] public bool IsEnabled { get; set; }
    }

    public class MailingListResult
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
    }

    public class MailingListUserListResult
    {
        [JsonProperty("emailAddress")] public string EmailAddress { get; set; }
        [JsonProperty("fullName")] public string FullName { get; set; }
    }

    public class CompanyContactListResult
    {
        /// <summary>
        /// Null when the key is absent; callers iterating it need a null check.
        /// </summary>
        [JsonProperty("list")] public List<CompanyContactResult> CompanyContactList { get; set; }
    }

    public class GetContactResult
    {
        /// <summary>
        /// Null when the key is absent.
        /// </summary>
        [JsonProperty("contacts")] public List<ContactResult> Contacts { get; set; }
    }

    /// <summary>A contact card: a user's personal contact or a company contact.</summary>
    public class ContactResult
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("commonName")] public string CommonName { get; set; }
        [JsonProperty("firstName")] public string FirstName { get; set; }
        [JsonProperty("middleName")] public string MiddleName { get; set; }
        [JsonProperty("surName")] public string SurName { get; set; }
        [JsonProperty("titleBefore")] public string TitleBefore { get; set; }
        [JsonProperty("titleAfter")] public string TitleAfter { get; set; }
        [JsonProperty("nickName")] public string NickName { get; set; }
        [JsonProperty("companyName")] public string CompanyName { get; set; }
        [JsonProperty("departmentName")] public string DepartmentName { get; set; }
        [JsonProperty("profession")] public string Profession { get; set; }
        /// <summary>
        /// Kept as the raw JSON string; no date parsing happens here.
        /// </summary>
        [JsonProperty("birthDay")] public string BirthDay { get; set; }
        /// <summary>
        /// The address, number, postal address and photo members are all null when their keys are
        /// absent.
        /// </summary>
        [JsonProperty("emailAddresses")] public List<ContactValue> EmailAddresses { get; set; }
        [JsonProperty("phoneNumbers")] public List<ContactValue> PhoneNumbers { get; set; }
        [JsonProperty("postalAddresses")] public List<ContactPostalAddress> PostalAddresses { get; set; }
        [JsonProperty("photo")] public ContactPhoto Photo { get; set; }
    }

    /// <summary>
    /// Adds no members. It has the same JSON keys as ContactResult, so company contacts deserialize
    /// as their own type.
    /// </summary>
    public class CompanyContactResult : ContactResult
    {
    }

    /// <summary>An e-mail address or a phone number with its type (e.g. "work", "cell").</summary>
    public class ContactValue
    {
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
    }

    public class ContactPostalAddress
    {
        [JsonProperty("pobox")] public string POBox { get; set; }
        /// <summary>
        /// Every postal field is a plain string and stays null when its key is absent.
        /// </summary>
        [JsonProperty("extendedAddress")] public string ExtendedAddress { get; set; }
        [JsonProperty("street")] public string Street { get; set; }
        [JsonProperty("locality")] public string Locality { get; set; }
        [JsonProperty("state")] public string State { get; set; }
        [JsonProperty("zip")] public string Zip { get; set; }
        [JsonProperty("country")] public string Country { get; set; }
    }

    /// <summary>The contact's photo: a URL on the admin server, fetched with the session token.</summary>
    public class ContactPhoto
    {
        [JsonProperty("url")] public string Url { get; set; }
    }
}
