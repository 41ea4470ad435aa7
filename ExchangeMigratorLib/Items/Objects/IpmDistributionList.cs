/*
 * Migrates contact groups as vCards. Load wraps the source, as an IContactGroup, in a
 * ContactGroupWrapper, and GetVersit reads a stored group back as a vCard. SaveItem stores the
 * body with AddVCard and keeps the returned oid in m_oid.
 */
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ZaltavexUtils.Log;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    public class IpmDistributionList : IpmGroupwareItemBase
    {
        public IpmDistributionList(IpfStoreableFolderBase parentFolder, IItem item, string oid)
            : base(parentFolder, item, oid, "IpmDistributionList")
        {
        }

        #region IpmItemBase members

        public override void Load(bool load)
        {
            DoLoad<IContactGroup, ContactGroupWrapper>(load, (item) => new ContactGroupWrapper(item));
        }

        #endregion

        #region IpmGroupwareItemBase members

        public override string GetVersit()
        {
            return DoGetVersit((iwGroupware, gid, oid) 
                => iwGroupware.GetVCardVersit(gid, oid));
        }

        public override bool SaveItem(MigrationContext context)
        {
            return DoSaveItem<ContactGroupWrapper>(context
                     , (groupwareCom, itemBody, fid) =>
                     {
                         // Unlike contacts, the last flag is always false here, and no file name
                         // or post-save step is passed to DoSaveItem.
                         m_oid = groupwareCom.AddVCard(fid, itemBody, m_oid
                             , false);
                     }
            );
        }
        #endregion
    }
}
