/*
 * Answers directory queries for a Kerio Connect source: group expansion and user vCards. One Admin
 * API session is opened lazily by the Api property and shared by all calls. Dispose logs it out,
 * and the next call reconnects. The domain list is fetched once and company contacts are cached
 * per domain, so repeated vCard requests cost one personal-contact call each. The public methods
 * log exceptions and return an empty list or null instead of throwing. The static Connect and
 * GroupAddresses are also used by KerioFindUsersAndDomains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Utils;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;

namespace Zaltavex.ExchangeMigratorLib.KerioConnect
{
    /// <summary>
    /// The directory side of a Kerio Connect source, read over the Kerio Admin API: group members and the users' vCards
    /// (company contact overlaid with the personal contact, photo included).
    /// </summary>
    public class KerioUserProvider : IUserProvider, IDisposable
    {
        private readonly Helper m_log = new Helper("KerioUserProvider");
        /// <summary>
        /// Keyed by domain name, ignoring case. An empty list is cached too, so an unknown domain
        /// is not queried again.
        /// </summary>
        private readonly Dictionary<string, List<KerioAPI.CompanyContactResult>> m_companyContacts =
            new Dictionary<string, List<KerioAPI.CompanyContactResult>>(StringComparer.OrdinalIgnoreCase);
        private KerioApi m_api;
        /// <summary>
        /// Stays null after a failed fetch, so FindDomain tries again on its next call.
        /// </summary>
        private List<KerioAPI.DomainResult> m_domains;

        /// <summary>
        /// Logs in to the Kerio Admin API named by the settings (KerioHost, KerioAdminPort, KerioAdminUseTls,
        /// KerioAdminUsername, KerioAdminPassword); null with the reason in error when that fails.
        /// </summary>
        public static KerioApi Connect(out string error)
        {
            var settings = MigratorSettings.Instance;
            error = null;
            // Only host and username are checked; an empty password is passed through to the
            // login.
            if (string.IsNullOrEmpty(settings.KerioHost) || string.IsNullOrEmpty(settings.KerioAdminUsername))
            {
                error = "Kerio host and Kerio admin username must be set";
                return null;
            }
            // The login parameters are given as a delegate over the settings, so their values are
            // read from MigratorSettings whenever KerioApi invokes it.
            var api = new KerioApi(() => new KerioAPI.LoginParams { UserName = settings.KerioAdminUsername, Password = settings.KerioAdminPassword });
            try
            {
                // A false result yields the login-failed message and an exception yields the
                // connection message; both cases return null.
                if (api.Connect(settings.KerioHost, settings.KerioAdminPort, settings.KerioAdminUseTls))
                {
                    return api;
                }
                error = $"Login to the Kerio Admin API at {settings.KerioHost}:{settings.KerioAdminPort} as {settings.KerioAdminUsername} failed";
            }
            catch (Exception ex)
            {
                error = $"Unable to connect to the Kerio Admin API at {settings.KerioHost}:{settings.KerioAdminPort}: {ex.Message}";
            }
            return null;
        }

        /// <summary>The addresses of the members of the group with the given address (its source SID).</summary>
        public List<string> ExpandGroup(string sourceSid)
        {
            var members = new List<string>();
            try
            {
                var domain = FindDomain(sourceSid.Substring(sourceSid.IndexOf('@') + 1));
                if (domain == null)
                {
                    m_log.WriteLog(LogLevel.Error, $"Cannot expand group {sourceSid}: domain not found");
                    return members;
                }
                Api.GetGroups(domain.Id, out var groups);
                // The group matches if any of its addresses equals the SID, ignoring case; the
                // first such group is used.
                var group = groups?.ItemList.FirstOrDefault(g => GroupAddresses(g, domain.Name).Contains(sourceSid, StringComparer.OrdinalIgnoreCase));
                if (group == null)
                {
                    m_log.WriteLog(LogLevel.Error, $"Cannot expand group {sourceSid}: group not found");
                    return members;
                }
                Api.QueryUsers(domain.Id, "groups", new List<string> { group.Id }, out var users);
                if (users != null)
                {
                    // Members are listed as login@domain of the group's domain.
                    members.AddRange(users.ItemList.Select(u => u.LoginName + "@" + domain.Name));
                }
                m_log.WriteLog(LogLevel.Debug, $"Group {sourceSid} has {members.Count} members");
            }
            catch (Exception ex)
            {
                m_log.WriteLog(LogLevel.Error, $"Cannot expand group {sourceSid}: {ex.Message}");
            }
            // Never null; it is empty when the domain or group is not found, and empty on any
            // exception thrown before members are added.
            return members;
        }

        /// <summary>The user's vCard from the company contact and the personal contact, or null when there is neither.</summary>
        public string GetUserVCard(string userDomainName, string companyContactId, string userId)
        {
            try
            {
                Api.GetPersonalContact(userId, out var personal);
                KerioAPI.CompanyContactResult company = null;
                if (!string.IsNullOrEmpty(companyContactId))
                {
                    // The company contact is looked up in the cached list of the user's domain,
                    // and only when an id is given.
                    company = CompanyContacts(userDomainName).FirstOrDefault(c => c.Id == companyContactId);
                }
                if (personal == null && company == null)
                {
                    return null;
                }
                var card = new VCard();
                // Company first, then personal: Fill keeps the last non-empty value, so personal
                // fields override company ones.
                Fill(card, company);
                Fill(card, personal);
                string photoUrl = personal?.Photo?.Url;
                // The personal photo is preferred; the company photo is used only when the
                // personal URL is empty.
                photoUrl = string.IsNullOrEmpty(photoUrl) ? company?.Photo?.Url : photoUrl;
                if (!string.IsNullOrEmpty(photoUrl))
                {
                    // The downloaded photo is always labelled JPEG in the data URI.
                    card.Photo = "data:image/jpeg;base64," + Api.DownloadPhotoBase64(AbsoluteUrl(photoUrl));
                }
                return card.Write();
            }
            catch (Exception ex)
            {
                m_log.WriteLog(LogLevel.Error, $"Cannot get the vCard of {userId}@{userDomainName}: {ex.Message}");
                return null;
            }
        }

        public void Dispose()
        {
            if (m_api != null)
            {
                m_api.Logout();
                m_api = null;
            }
        }

        /// <summary>A group's addresses: its own, else name@domain.</summary>
        internal static List<string> GroupAddresses(KerioAPI.GroupResult group, string domainName)
        {
            var list = (group.EmailAddresses ?? new List<string>()).Select(a => a.Contains("@") ? a : a + "@" + domainName).ToList();
            if (list.Count == 0)
            {
                list.Add(group.Name + "@" + domainName);
            }
            return list;
        }

        private KerioApi Api
        {
            get
            {
                if (m_api == null)
                {
                    // Throws InvalidOperationException carrying Connect's reason; the public
                    // methods catch it and log it.
                    m_api = Connect(out string error) ?? throw new InvalidOperationException(error);
                }
                return m_api;
            }
        }

        private KerioAPI.DomainResult FindDomain(string name)
        {
            if (m_domains == null)
            {
                Api.GetDomains(out var domains);
                m_domains = domains?.ItemList;
            }
            return m_domains?.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private List<KerioAPI.CompanyContactResult> CompanyContacts(string domainName)
        {
            if (!m_companyContacts.TryGetValue(domainName, out var list))
            {
                var domain = FindDomain(domainName);
                if (domain != null)
                {
                    // When the domain is unknown, list keeps its default null from TryGetValue and
                    // the next line turns it into an empty list.
                    Api.GetCompanyContactList(domain.Id, out list);
                }
                list = list ?? new List<KerioAPI.CompanyContactResult>();
                m_companyContacts[domainName] = list;
            }
            return list;
        }

        private static string AbsoluteUrl(string url)
        {
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
            var settings = MigratorSettings.Instance;
            return $"{(settings.KerioAdminUseTls ? "https" : "http")}://{settings.KerioHost}:{settings.KerioAdminPort}/{url.TrimStart('/')}";
        }

        /// <summary>Copies the contact's non-empty fields into the card (later contacts win).</summary>
        private static void Fill(VCard card, KerioAPI.ContactResult contact)
        {
            if (contact == null)
            {
                return;
            }
            // Non-empty name parts are joined with spaces, and CommonName wins when set. For
            // example, "Dr.", "Ann", empty, "Lee", empty gives "Dr. Ann Lee".
            string fn = string.Join(" ", new[] { contact.TitleBefore, contact.FirstName, contact.MiddleName, contact.SurName, contact.TitleAfter }.Where(s => !string.IsNullOrEmpty(s)));
            card.Fn = Pick(string.IsNullOrEmpty(contact.CommonName) ? fn : contact.CommonName, card.Fn);
            // The structured name is replaced as a whole when this contact has a first or last
            // name. Its empty parts then clear the earlier contact's values instead of keeping
            // them.
            if (!string.IsNullOrEmpty(contact.FirstName) || !string.IsNullOrEmpty(contact.SurName))
            {
                card.SurnameList = Names(contact.SurName);
                card.GivenNameList = Names(contact.FirstName);
                card.AdditionalNameList = Names(contact.MiddleName);
                card.HonorificPrefixList = Names(contact.TitleBefore);
                card.HonorificSuffixList = Names(contact.TitleAfter);
            }
            card.NickName = Pick(contact.NickName, card.NickName);
            card.Title = Pick(contact.Profession, card.Title);
            card.Bday = Pick(contact.BirthDay, card.Bday);
            card.Org.OrganizationName = Pick(contact.CompanyName, card.Org.OrganizationName);
            card.Org.OrganizationUnit1Name = Pick(contact.DepartmentName, card.Org.OrganizationUnit1Name);
            foreach (var phone in contact.PhoneNumbers ?? new List<KerioAPI.ContactValue>())
            {
                // A type containing "cell" or "mobile", in any case, fills CellPhone, and every
                // other type fills VoicePhone. Each holds one number, so the last non-empty one
                // wins.
                if ((phone.Type ?? "").IndexOf("cell", StringComparison.OrdinalIgnoreCase) >= 0 || (phone.Type ?? "").IndexOf("mobile", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    card.CellPhone = Pick(phone.Value, card.CellPhone);
                }
                else
                {
                    card.VoicePhone = Pick(phone.Value, card.VoicePhone);
                }
            }
            foreach (var email in contact.EmailAddresses ?? new List<KerioAPI.ContactValue>())
            {
                // Addresses accumulate across both contacts, with duplicates dropped ignoring
                // case.
                if (!string.IsNullOrEmpty(email.Value) && !card.EmailAddressList.Contains(email.Value, StringComparer.OrdinalIgnoreCase))
                {
                    card.EmailAddressList.Add(email.Value);
                }
            }
            // Only the first postal address is used, and it replaces any earlier address entirely;
            // null parts become empty strings.
            var address = contact.PostalAddresses?.FirstOrDefault();
            if (address != null)
            {
                card.Address = new VCard.PostalAddress
                {
                    POBox = address.POBox ?? "", ExtendedAddress = address.ExtendedAddress ?? "", StreetAddress = address.Street ?? "",
                    Locality = address.Locality ?? "", Region = address.State ?? "", PostalCode = address.Zip ?? "", CountryName = address.Country ?? ""
                };
            }
        }

        /// <summary>
        /// An empty or null value keeps the current one.
        /// </summary>
        private static string Pick(string value, string current)
        {
            return string.IsNullOrEmpty(value) ? current : value;
        }

        private static List<string> Names(string value)
        {
            // An empty value gives an empty list rather than a list holding an empty string.
            return string.IsNullOrEmpty(value) ? new List<string>() : new List<string> { value };
        }
    }
}
