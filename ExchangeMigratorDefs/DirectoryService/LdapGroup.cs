/*
 * Directory entry for a group that holds its mail address, principal name and SID as plain
 * settable strings, filled from the attributes named in the field comments. The inherited
 * recipient classification is never set here, so RecipientType stays 0.
 */
using Zaltavex.ExchangeMigratorDefs.DirectoryService.Base;

namespace Zaltavex.ExchangeMigratorDefs.DirectoryService
{
    #region Nested matters



    #endregion


    #region namespaces

    #endregion


    /// <summary>
    /// Exchange and AD LDAP structure of the group
    /// </summary>
    public class LdapGroup : LdapItem
    {
        #region Fields
        // mail
        string m_smtpAddress;

        // userPrincipalName
        string m_principalName;

        // objectSid
        string m_sid;
        #endregion
      
        #region Properties
        public string SmtpAddress { get { return m_smtpAddress; } set { m_smtpAddress = value; } }
        public string PrincipalName { get { return m_principalName; } set { m_principalName = value; } }
        public string SID { get { return m_sid; } set { m_sid = value; } }
        #region Values
        #endregion
        #endregion
    }
}
