/*
 * Represents a calendar folder in the migration by wrapping an EWS calendar folder under the
 * groupware folder base with the type code "E". The short constructor builds a default folder with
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
    /// Base class for processing folder that contains appointments.
    /// </summary>
    public class IpfCalendarFolder : IpfGroupwareFolderBase
    {
        Ews.CalendarFolder m_folder = null;

        #region Constructors

        public IpfCalendarFolder(MasterObjectBase parentObject, string defaultName)
            : this(parentObject, null, null, null)
        {
            // These assignments run after the chained constructor has finished, so they are the
            // values left once construction completes.
            m_isDefaultFolder = true;
            m_defaultName = defaultName;
        }

        public IpfCalendarFolder(MasterObjectBase parentObject, IpfFolderBase parentFolder, Ews.Folder folder, IMigrator parent)
            : base(parentObject, parentFolder, folder, parent, "E")
        {
            // The cast gives null for the default constructor's null folder and throws
            // InvalidCastException for a folder that is not a CalendarFolder.
            m_folder = (Ews.CalendarFolder)folder;
            m_log = new Helper("CalendarFolder");
        }
        #endregion
    }
}
