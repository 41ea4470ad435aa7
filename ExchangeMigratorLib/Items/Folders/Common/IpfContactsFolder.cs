/*
 * Represents a contacts folder in the migration by wrapping an EWS contacts folder under the
 * groupware folder base with the type code "C". The short constructor builds a default folder with
 * no EWS folder, parent folder or migrator, and marks it as default with the given name.
 */
using Ews = Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Migrations.Base;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ExchangeMigratorLib.Versit;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Common
{
    /// <summary>
    /// Implementation of Exchange Web Services for processing contacts folder.
    /// </summary>
    public class IpfContactsFolder : IpfGroupwareFolderBase
    {
        protected Ews.ContactsFolder m_folder = null;

        #region Constructors

        public IpfContactsFolder(MasterObjectBase parentObject, string defaultName)
            : this(parentObject, null, null, null)
        {
            m_isDefaultFolder = true;
            m_defaultName = defaultName;
        }

        public IpfContactsFolder(MasterObjectBase parentObject, IpfFolderBase parentFolder, Ews.Folder folder, IMigrator parent)
            : base(parentObject, parentFolder, folder, parent, "C")
        {
            // The cast gives null when the folder is null, as it is for a default folder, and
            // throws InvalidCastException for any folder that is not a ContactsFolder.
            m_folder = (Ews.ContactsFolder)folder;
            m_log = new Helper("ContactsFolder");
        }
        #endregion
    }
}
