/*
 * Directory entry for a user, with fixed string properties for the common attributes plus a
 * dictionary of any other attribute values by name. The constructor classifies the recipient
 * display type from raw attribute text; the caller fills everything else afterwards through the
 * setters and AddValue.
 */
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorDefs.DirectoryService.Base;

namespace Zaltavex.ExchangeMigratorDefs.DirectoryService
{
    #region Nested matters



    #endregion


    #region namespaces

    #endregion


    /// <summary>
    /// Exchange and AD LDAP structure of user
    /// </summary>
    public class LdapUser : LdapItem
    {
        #region Properties
        // mail
        string m_smtpAddress;

        // userPrincipalName
        string m_principalName;

        // objectSid
        string m_sid;

        // samaccountName
        string m_name;

        // shortname (we need to have it as a link to mailbox)
        string m_nickName;

        // displayName
        string m_displayName;

        //info
        string m_description;     // description of field content
        /// <summary>
        /// Uses the default case-sensitive comparer, so "mail" and "Mail" are separate entries.
        /// </summary>
        Dictionary<string, string> m_values = new Dictionary<string,string>();
        #endregion


        #region Properties
        public string SmtpAddress { get { return m_smtpAddress; } set { m_smtpAddress = value; } }
        public string PrincipalName { get { return m_principalName; } set { m_principalName = value; } }
        public string SID { get { return m_sid; } set { m_sid = value; } }
        public string Name { get { return m_name; } set { m_name = value; } }
        public string  NickName { get { return m_nickName; } set { m_nickName = value; } }
        public string DisplayName { get { return m_displayName; } set { m_displayName = value; } }
        public string Description { get { return m_description; } set { m_description = value; } }
        /// <summary>
        /// Only the display type is classified here; the base class describes how the raw text
        /// maps.
        /// </summary>
        public LdapUser(string recipientDisplayType)
        {
            DetermineExchangeRecipientDisplayType(recipientDisplayType);
        }
        #endregion


        #region methods

        /// <summary>
        /// Keeps the first value stored for a name; later calls with the same name are ignored
        /// rather than overwriting it.
        /// </summary>
        public void AddValue(string name, string value)
        {
            if (!m_values.ContainsKey(name))
            {
                m_values.Add(name, value);
            }
        }

        /// <summary>
        /// Returns null when the name was never added.
        /// </summary>
        public string GetValue(string name)
        {
            string value;
            m_values.TryGetValue(name, out value);
            return value;
        }
        #endregion
    }
}
