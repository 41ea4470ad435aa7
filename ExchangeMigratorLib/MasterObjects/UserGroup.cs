/*
 * Saves a user group by expanding its source SID through the service and passing the members to
 * the base class's group-member save under the label "user group". SaveItem returns that save's
 * result as it is.
 */
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Root;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Objects;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Protocols;
using Zaltavex.ZaltavexUtils.Log;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.MasterObjects
{
	public class UserGroup : MasterObjectBase
	{
        public UserGroup(MigratedGroup group, IService service)
            : base("UserGroup", group, service)
        {
        }

		public override bool SaveItem(string path, MigrationContext context)
		{
			List<string> groupMembers = m_service.ExpandGroup(m_itemBase.SourceSID);
			return SetGroupMemberList("user group", groupMembers);
		}
	}
}
