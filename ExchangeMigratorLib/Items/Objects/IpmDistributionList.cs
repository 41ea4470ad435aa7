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
            DoLoad<IContactGroup, ContactGroupWrapper>(load, (wrapperType) => new ContactGroupWrapper(wrapperType));
        }

        #endregion

        #region IpmGroupwareItemBase members

        public override string GetVersit()
        {
            return DoGetVersit((iwGroupware, gid, m_oid) 
                => iwGroupware.GetVCardVersit(gid, m_oid));
        }

        public override bool SaveItem(MigrationContext context)
        {
            return DoSaveItem<ContactGroupWrapper>(context
                     , (groupwareCom, item, fid) =>
                     {
                         m_oid = groupwareCom.AddVCard(fid, item, m_oid
                             , false);
                     }
            );
        }
        #endregion
    }
}
