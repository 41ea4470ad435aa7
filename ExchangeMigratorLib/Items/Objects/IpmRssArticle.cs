/*
 * Represents RSS articles without migrating them. Load does nothing, and SaveItem only records the
 * migration context before returning false, so each article fails at the save step.
 */
using System.Security.Cryptography;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ZaltavexUtils.Log;
using ImapX.Flags;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    public class IpmRssArticle : IpmItemBase
    {
        #region Constructor

        public IpmRssArticle(IpfStoreableFolderBase parentFolder, IItem item, string oid)
            : base(parentFolder, item, oid, "IpmRssArticle")
        {
        }

        #endregion

        #region IpmItemBase members

        public override void Load(bool load)
        {
        }
        #endregion

        #region IpmGroupwareItemBase members

        public override bool SaveItem(MigrationContext context)
        {
            SetMigrationContext(context);

            // No item status is set here before returning false.
            return false;
        }
        #endregion

    }
}
