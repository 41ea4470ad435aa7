/*
 * Represents an RSS folder in the migration, handled through the mail folder base. It keeps the
 * EWS folder as a plain Folder and passes an empty type code to the base. The short constructor
 * builds a default folder with no EWS folder, parent folder or migrator, and marks it as default
 * with the given name.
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
    /// Implementation of Exchange Web Services for processing rss folder.
    /// </summary>
    public class IpfRssFolder : IpfMailFolderBase 
    {
        Ews.Folder m_folder = null;

        #region Constructors

        public IpfRssFolder(MasterObjectBase parentObject, string defaultName)
            : this(parentObject, null, null, null)
        {
            m_isDefaultFolder = true;
            m_defaultName = defaultName;
        }

        public IpfRssFolder(MasterObjectBase parentObject, IpfFolderBase parentFolder, Ews.Folder folder, IMigrator parent)
            : base(parentObject, parentFolder, folder, parent, "")
        {
            m_folder = folder;
            m_log = new Helper("RssFolderExt");
        }
        #endregion
    }
}
