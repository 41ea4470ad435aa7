/*
 * Represents a tasks folder in the migration by wrapping an EWS tasks folder under the groupware
 * folder base with the type code "T". The short constructor builds a default folder with no EWS
 * folder, parent folder or migrator, and marks it as default with the given name.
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
    /// Base class for processing folder that contains tasks.
    /// </summary>
    public class IpfTasksFolder : IpfGroupwareFolderBase
    {
        Ews.TasksFolder m_folder = null;

        #region Constructors

        public IpfTasksFolder(MasterObjectBase parentObject, string defaultName)
            : this(parentObject, null, null, null)
        {
            m_isDefaultFolder = true;
            m_defaultName = defaultName;
        }

        public IpfTasksFolder(MasterObjectBase parentObject, IpfFolderBase parentFolder, Ews.Folder folder, IMigrator parent)
            : base(parentObject, parentFolder, folder, parent, "T")
        {
            // The cast gives null for a default folder's null folder and throws
            // InvalidCastException for a folder that is not a TasksFolder.
            m_folder = (Ews.TasksFolder)folder;
        }
        #endregion
    }
}
