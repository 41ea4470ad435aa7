/*
 * Migrates tasks as vCalendar items. Load chooses the wrapper from the migration source setting
 * and the item type, and GetVersit reads a stored task back as vCalendar. SaveItem stores the body
 * through AddVCalendar and keeps the returned oid in m_oid.
 */
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers.Base;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    public class IpmTask : IpmGroupwareItemBase
    {
        #region Constructor

        public IpmTask(IpfStoreableFolderBase parentFolder, IItem item, string oid)
            : base(parentFolder, item, oid, "IpmTask")
        {
        }
        #endregion

        #region IpmItemBase members

        public override void Load(bool load)
        {
            // A TaskWrapper over ITask is used when the source setting is Internal or Notes, or
            // when the item implements ITask. Any other item goes through IVersitItem in a generic
            // ItemWrapper named TaskWrapper.
            if (MigratorSettings.Instance.MigrationSource == MigrationSourceType.Internal ||
                MigratorSettings.Instance.MigrationSource == MigrationSourceType.Notes || m_item is ITask)
            {
                DoLoad<ITask, TaskWrapper>(load, (item) => new TaskWrapper(item));
            }
            else
            {
                DoLoad<IVersitItem, ItemWrapper>(load, (item) => new ItemWrapper(item, "TaskWrapper"));
            }
        }
        #endregion

        #region IpmGroupwareItemBase members

        public override string GetVersit()
        {
            return DoGetVersit((iwGroupware, gid, oid) 
                => iwGroupware.GetVCalendarVersit(gid, oid));
        }

        public override bool SaveItem(MigrationContext context)
        {
            // No file name is passed here, and the last AddVCalendar flag is always false,
            // whichever wrapper Load chose.
            return DoSaveItem<ItemWrapper>(context
                     , (groupwareCom, itemBody, fid) =>
                     {
                         m_oid = groupwareCom.AddVCalendar(fid, itemBody, m_oid, false);
                     }
                     );
        }
        #endregion
    }
}
