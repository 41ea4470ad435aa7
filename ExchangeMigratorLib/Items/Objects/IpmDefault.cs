/*
 * Fallback item type for items with no more specific class. Load reads nothing, and SaveItem
 * stores the migration context, logs at info level that no suitable type exists, and returns
 * false, so no file is ever written for such an item.
 */
using Ews = Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Enums;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ExchangeMigratorLib.Versit;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    /// <summary>
    /// Base class for processing items from folders.
    /// </summary>
    public class IpmDefault : IpmItemBase
    {
        /// <summary>
        /// Only the parent folder, item, id and the fixed name "IpmDefault" reach the base;
        /// folderId is not passed on.
        /// </summary>
        public IpmDefault(Ews.Item item, IpfFolderBase parentFolder, long folderId, int id)
            : base(parentFolder, item, id, "IpmDefault")
        {
        }

        /// <summary>
        /// Loads selected values from Ews object.
        /// </summary>
        public override void Load(bool load)
        {
        }

        public override bool SaveItem(string path, MigrationContext context)
        {
            this.SetMigrationContext(context);
            m_log.WriteLog(LogLevel.Info, "Unable to save an item, because there is no appropriate type found");
            return false;
        }


    }
}
