/*
 * Represents a mail folder in the migration. It keeps the EWS folder as a plain Folder under the
 * mail folder base and passes "M" to that base. The short constructor builds a default folder with
 * no EWS folder, parent folder or migrator, and marks it as default with the given name, which is
 * how DefaultFolders creates its default mail folder.
 */
using Ews = Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Enums;
using Zaltavex.ExchangeMigratorLib.Exceptions;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Migrations.Base;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ExchangeMigratorLib.Modules.Migration;
using Zaltavex.ExchangeMigratorLib.Versit;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Common
{
    /// <summary>
    /// Implementation of Exchange Web Services for processing mail folder.
    /// </summary>
    public class IpfMailFolder : IpfMailFolderBase 
    {
        Ews.Folder m_folder = null;

        #region Constructors

        public IpfMailFolder(MasterObjectBase parentObject, string defaultName)
            : this(parentObject, null, null, null)
        {
            m_isDefaultFolder = true;
            m_defaultName = defaultName;
        }

        public IpfMailFolder(MasterObjectBase parentObject, IpfFolderBase parentFolder, Ews.Folder folder, IMigrator parent)
            : base(parentObject, parentFolder, folder, parent, "M")
        {
            m_folder = folder;
            m_log = new Helper("FolderExt");
            // This runs after the base constructor, so "M" is the value left in
            // m_groupwareIdentifier whatever the base stored.
            m_groupwareIdentifier = "M";
        }
        #endregion
    }
}
