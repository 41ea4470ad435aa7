/*
 * Migrates sticky notes as vCalendar items. Load wraps the source, as an IVersitItem, in a plain
 * ItemWrapper named StickyNoteWrapper, and GetVersit reads a note back as vCalendar. SaveItem
 * stores it through AddVCalendar under the file name note.ics and keeps the returned oid in m_oid.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers.Base;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    public class IpmStickyNote : IpmGroupwareItemBase
    {
        #region Constructor

        public IpmStickyNote(IpfStoreableFolderBase parentFolder, IItem item, string oid)
            : base(parentFolder, item, oid, "IpmStickyNote")
        {
        }
        #endregion

        #region IpmItemBase members

        public override void Load(bool load)
        {
            DoLoad<IVersitItem, ItemWrapper>(load, (item) => new ItemWrapper(item, "StickyNoteWrapper"));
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
            return DoSaveItem<ItemWrapper>(context
                , (groupwareCom, itemBody, fid) =>
                {
                    // The last flag is always false for notes, unlike journal entries, where it
                    // depends on the item type.
                    m_oid = groupwareCom.AddVCalendar(fid, itemBody, m_oid, false);
                }
                , "note.ics");
        }
        #endregion

    }
}
