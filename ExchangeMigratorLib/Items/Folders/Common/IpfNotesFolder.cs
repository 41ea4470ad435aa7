/*
 * Represents a notes folder in the migration. It keeps the EWS folder as a plain Folder under the
 * groupware folder base with the code "N". The short constructor builds a default folder with no
 * EWS folder, parent folder or migrator, and marks it as default with the given name.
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
    /// Implementation of Exchange Web Services for processing notes folder.
    /// </summary>
    public class IpfNotesFolder : IpfGroupwareFolderBase
    {
        Ews.Folder m_folder = null;

        #region Constructors

        public IpfNotesFolder(MasterObjectBase parentObject, string defaultName)
            : this(parentObject, null, null, null)
        {
            m_isDefaultFolder = true;
            m_defaultName = defaultName;
        }

        public IpfNotesFolder(MasterObjectBase parentObject, IpfFolderBase parentFolder, Ews.Folder folder, IMigrator parent)
            : base(parentObject, parentFolder, folder, parent, "N")
         {
             m_folder = folder;
             m_log = new Helper("NotesFolderExt");
             // The field is assigned after the base constructor, so "N" is the value left once
             // construction completes.
             m_groupwareIdentifier = "N";
         }
         #endregion
    }
}
