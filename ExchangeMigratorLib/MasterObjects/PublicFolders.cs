/*
 * Sets up public-folder migration under the name "PublicFolder_" plus the target address, with a
 * PublicRootFolder as root. Migrate reads the target domain's GAL members from the service and
 * saves them through the base class's group-member list.
 */
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Root;
using Zaltavex.ExchangeMigratorLib.Items.Objects;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Protocols;
using Zaltavex.ZaltavexUtils.Log;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.MasterObjects
{
	public class PublicFolders : MasterObjectBase
	{
		public PublicFolders(MigratedPublicFolder migratedPublicFolder, IMigrator parent, IFolder rootFolder, IService service)
			: base("PublicFolder_" + migratedPublicFolder.TargetAddress, migratedPublicFolder, service)
		{
			m_rootFolderBase = new PublicRootFolder(this, parent, rootFolder);
		}

		public override void Migrate()
		{
			HashSet<string> gal = m_service.GetGalMembers(m_itemBase.TargetDomain);
			// A null or empty set logs a warning and stops without saving. Otherwise the set is
			// copied to a list, saved under the label "public folder", and the boolean result is
			// logged at Warning level.
			if (gal == null || gal.Count == 0)
			{
				m_log.WriteLog(LogLevel.Warning, "No GAL members to save provided");
				return;
			}

			var galList = new List<string>(gal);

			var resultGal = SetGroupMemberList("public folder", galList);
			m_log.WriteLog(LogLevel.Warning, string.Format("Result of GAL save: {0}", resultGal));
		}
	}
}
