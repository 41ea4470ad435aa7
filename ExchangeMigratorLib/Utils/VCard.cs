/*
 * Holds one contact's fields and serializes them into vCard 4.0 text with Write. Write emits BEGIN
 * and VERSION, then one CRLF-ended line per non-empty property in a fixed order, then END;
 * OptionallyAddProperty drops any property whose value is empty. Text properties pass through
 * VObject.EscapeText, while structured values come from GetN and from the nested PostalAddress and
 * Organization types, which join their escaped parts with semicolons.
 */
using static Zaltavex.ZaltavexUtils.Log.Logger;
using System;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.Utils
{
    // This VCard support uses the vCard 4.0 specification.  This is available for free at https://www.rfc-editor.org/rfc/rfc6350.txt

    public class VCard
    {
        public string Fn { get; set; } = String.Empty;
        /// <summary>
        /// Each entry becomes one escaped, comma-separated value inside its N component; see GetN.
        /// </summary>
        public List<string> SurnameList { get; set; } = new List<string>();
        public List<string> GivenNameList { get; set; } = new List<string>();
        public List<string> AdditionalNameList { get; set; } = new List<string>();
        public List<string> HonorificPrefixList { get; set; } = new List<string>();
        public List<string> HonorificSuffixList { get; set; } = new List<string>();
        public string NickName { get; set; } = String.Empty;
        /// <summary>
        /// Like the phone, email, IMPP, BDAY and ANNIVERSARY values, this is written exactly as
        /// given with no escaping, so it must already be a valid vCard value.
        /// </summary>
        public string Photo { get; set; } = String.Empty;
        public string VoicePhone { get; set; } = String.Empty;
        public string CellPhone { get; set; } = String.Empty;
        public List<string> EmailAddressList { get; set; } = new List<string>();
        public string Impp { get; set; } = String.Empty;
        public string Bday { get; set; } = String.Empty;
        public string Anniversary { get; set; } = String.Empty;
        public string Title { get; set; } = String.Empty;
        /// <summary>
        /// Structured ADR value of seven parts in vCard order: PO box, extended address, street,
        /// locality, region, postal code, country.
        /// </summary>
        public class PostalAddress
        {
            public string POBox { get; set; } = String.Empty;
            public string ExtendedAddress { get; set; } = String.Empty;
            public string StreetAddress { get; set; } = String.Empty;
            public string Locality { get; set; } = String.Empty;
            public string Region { get; set; } = String.Empty;
            public string PostalCode { get; set; } = String.Empty;
            public string CountryName { get; set; } = String.Empty;

            public override string ToString()
            {
                // When every part is empty the result is an empty string so Write omits ADR;
                // otherwise all seven parts appear, e.g. only Locality "Oslo" gives ";;;Oslo;;;".
                bool empty = String.IsNullOrEmpty(POBox) && String.IsNullOrEmpty(ExtendedAddress) &&
                    String.IsNullOrEmpty(StreetAddress) && String.IsNullOrEmpty(Locality) && String.IsNullOrEmpty(Region) &&
                    String.IsNullOrEmpty(PostalCode) && String.IsNullOrEmpty(CountryName);
                return empty ? String.Empty : VObject.EscapeText(POBox) + ";" + VObject.EscapeText(ExtendedAddress) + ";" + VObject.EscapeText(StreetAddress) + ";" + VObject.EscapeText(Locality) + ";" + VObject.EscapeText(Region) + ";" + VObject.EscapeText(PostalCode) + ";" + VObject.EscapeText(CountryName);
            }
        }
        /// <summary>
        /// Non-null by default; its ToString supplies the ADR value, which Write tags with
        /// TYPE=work.
        /// </summary>
        public PostalAddress Address { get; set; } = new PostalAddress();
        public class Organization
        {
            public string OrganizationName { get; set; } = String.Empty;
            public string OrganizationUnit1Name { get; set; } = String.Empty;
            public string OrganizationUnit2Name { get; set; } = String.Empty;

            public override string ToString()
            {
                // Same rule as PostalAddress: empty when all three parts are empty, otherwise e.g.
                // OrganizationName "A;B" alone gives "A\;B;;".
                bool empty = String.IsNullOrEmpty(OrganizationName) && String.IsNullOrEmpty(OrganizationUnit1Name) &&
                    String.IsNullOrEmpty(OrganizationUnit2Name);
                return empty ? String.Empty : VObject.EscapeText(OrganizationName) + ";" + VObject.EscapeText(OrganizationUnit1Name) + ";" + VObject.EscapeText(OrganizationUnit2Name);
            }
        }
        public Organization Org { get; set; } = new Organization();

        private Helper m_log = new Helper(nameof(VCard));

        /// <summary>
        /// vCard content lines end in CRLF.
        /// </summary>
        private static readonly string CRLF = "\r\n";

        /// <summary>
        /// Returns the vcard serialized as a string.
        /// </summary>
        /// <returns>The serialized vcard</returns>
        public string Write()
        {
            string vcard = string.Empty;
            try
            {
                // BEGIN and VERSION must come first; the property lines follow in the fixed order
                // below.
                vcard += "BEGIN:VCARD" + CRLF;
                vcard += "VERSION:4.0" + CRLF;
                OptionallyAddProperty(ref vcard, "FN", VObject.EscapeText(Fn));
                OptionallyAddProperty(ref vcard, "N", GetN());
                OptionallyAddProperty(ref vcard, "NICKNAME", VObject.EscapeText(NickName));
                OptionallyAddProperty(ref vcard, "PHOTO", Photo);
                // Both numbers use the TEL name; only the TYPE parameters tell the work voice line
                // from the cell text line.
                OptionallyAddProperty(ref vcard, "TEL", VoicePhone, new List<string>() { "TYPE=work,voice" });
                OptionallyAddProperty(ref vcard, "TEL", CellPhone, new List<string>() { "TYPE=cell,text" });
                // Each address becomes its own EMAIL line; empty entries are skipped by
                // OptionallyAddProperty.
                foreach (var email in EmailAddressList)
                {
                    OptionallyAddProperty(ref vcard, "EMAIL", email);
                }
                OptionallyAddProperty(ref vcard, "IMPP", Impp);
                OptionallyAddProperty(ref vcard, "BDAY", Bday);
                OptionallyAddProperty(ref vcard, "ANNIVERSARY", Anniversary);
                OptionallyAddProperty(ref vcard, "TITLE", VObject.EscapeText(Title));
                OptionallyAddProperty(ref vcard, "ADR", Address.ToString(), new List<string>() { "TYPE=work" });
                OptionallyAddProperty(ref vcard, "ORG", Org.ToString());
            }
            finally
            {
                // Closes the card after the last property line.
                vcard += "END:VCARD" + CRLF;
            }
            return vcard;
        }

        /// <summary>
        /// Returns the serialized N property based on the content of the structured name fields.
        /// </summary>
        /// <returns>The serialized N property</returns>
        private string GetN()
        {
            // N is omitted only when all five lists are empty; otherwise all five components are
            // written, e.g. Surname ["Doe"] and Given ["Jane"] give "Doe;Jane;;;".
            if (SurnameList.Count == 0 && GivenNameList.Count == 0 && AdditionalNameList.Count == 0 &&
                HonorificPrefixList.Count == 0 && HonorificSuffixList.Count == 0)
            {
                return string.Empty;
            }
            return GetN(SurnameList) + ";" + GetN(GivenNameList) + ";" + GetN(AdditionalNameList) + ";" + GetN(HonorificPrefixList) + ";" + GetN(HonorificSuffixList);
        }

        /// <summary>
        /// Returns the serialized N sub property based on the content of the given string list.
        /// </summary>
        /// <param name="nameList"></param>
        /// <returns></returns>
        private string GetN(List<string> nameList)
        {
            // A comma is inserted only once n is non-empty, so leading empty entries vanish: ["",
            // "A"] gives "A", while ["A", "", "B"] gives "A,,B".
            string n = string.Empty;
            foreach (var subName in nameList)
            {
                if (!string.IsNullOrEmpty(n))
                {
                    n += ",";
                }
                n += VObject.EscapeText(subName);
            }
            return n;
        }

        /// <summary>
        /// Adds a given vcard property and value to the given vcard if the value is not empty.
        /// </summary>
        /// <param name="vcard">The vcard to update.</param>
        /// <param name="name">The name of the property to add.</param>
        /// <param name="value">The property value to add if it is non empty.</param>
        /// <param name="parameterList">An optional list of vcard parameters.</param>
        private void OptionallyAddProperty(ref string vcard, string name, string value, List<string> parameterList = null)
        {
            // An empty or null value drops the whole property, parameters included.
            if (string.IsNullOrEmpty(value)) { 
                return;
            }
            vcard += name;
            if (parameterList != null)
            {
                foreach (var param in parameterList)
                {
                    // Parameters are appended exactly as given, each after a semicolon.
                    vcard += ";" + param;
                }
            }
            // The value is appended unescaped; callers escape text values before passing them.
            vcard += ":" + value + CRLF;
        }
    }
}
