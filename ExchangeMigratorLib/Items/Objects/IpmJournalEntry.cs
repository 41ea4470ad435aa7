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
            DoLoad<IEmailMessage, JournalWrapper>(load, (wrapperType) => new JournalWrapper(wrapperType));
        }

        #endregion

        #region IpmGroupwareItemBase members
        public override string GetVersit()
        {
            return DoGetVersit((iwGroupware, gid, m_oid) 
                => iwGroupware.GetVCalendarVersit(gid, m_oid));
        }

        public override bool SaveItem(MigrationContext context)
        {
            return DoSaveItem<JournalWrapper>(context
                , (groupwareCom, item, fid) =>
                {
                    m_oid = groupwareCom.AddVCalendar(fid, item, m_oid, !(m_item is IVersitItem));
                }
                , "journal.ics");
        }
        #endregion

    }
}
