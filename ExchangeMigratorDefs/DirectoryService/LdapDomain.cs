/*
 * Directory entry that holds only a settable domain name; it inherits the recipient classification
 * fields but sets neither.
 */
using Zaltavex.ExchangeMigratorDefs.DirectoryService.Base;

namespace Zaltavex.ExchangeMigratorDefs.DirectoryService
{
    #region Nested matters



    #endregion


    #region namespaces

    #endregion


    /// <summary>
    /// LDAP domain 
    /// </summary>
    public class LdapDomain : LdapItem
    {
        #region Fields
        string m_name;  
        #endregion

        #region Properties
        public string Name { get { return m_name; } set{ m_name = value; }}
        #endregion
    }
}
