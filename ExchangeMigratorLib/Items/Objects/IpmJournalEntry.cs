/*
 * Migrates journal entries as vCalendar items. Load wraps the source, as an IEmailMessage, in a
 * JournalWrapper, and GetVersit reads an entry back as vCalendar. SaveItem stores the body through
 * AddVCalendar under the file name journal.ics and keeps the returned oid in m_oid.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Extensions;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    public class IpmJournalEntry : IpmGroupwareItemBase
    {
        public IpmJournalEntry(IpfStoreableFolderBase parentFolder, IItem item, string oid)
            : base(parentFolder, item, oid, "IpmJournalEntry") { }

        #region IpmItemBase members

        public override void Load(bool load)
        {
            DoLoad<IEmailMessage, JournalWrapper>(load, (item) => new JournalWrapper(item));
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
            return DoSaveItem<JournalWrapper>(context
                , (groupwareCom, itemBody, fid) =>
                {
                    // The last flag is true only when the item is not an IVersitItem.
                    m_oid = groupwareCom.AddVCalendar(fid, itemBody, m_oid, !(m_item is IVersitItem));
                }
                , "journal.ics");
        }
        #endregion

    }
}
