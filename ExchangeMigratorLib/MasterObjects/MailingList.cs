/*
 * Collects the member addresses of a source mailing list and hands them to the base class's
 * group-member save. Explore asks the service to expand the list's source address and appends each
 * result to a private list. SaveItem passes that list under the label "mailing list", so Explore
 * must run first or an empty list is passed.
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
	public class MailingList : MasterObjectBase
	{
		private MigratedMailingList m_migratedMailingList;
		/// <summary>
		/// Filled only by Explore and never cleared, so running Explore twice adds every member
		/// twice.
		/// </summary>
		private List<string> m_emailAddresses = new List<string>();

		public MailingList(MigratedMailingList migratedMailingList, IService service)
			: base("MailingList", migratedMailingList, service)
		{
			m_migratedMailingList = migratedMailingList;

		}

		public override bool SaveItem(string path, MigrationContext context)
		{
			return SetGroupMemberList("mailing list", m_emailAddresses);
		}

		public override void Explore()
		{
			m_log.WriteLog(LogLevel.Info, "Exploring mailing list " + m_migratedMailingList.SourceAddress);
			List<string> users = m_service.ExpandMailingList(m_migratedMailingList.SourceAddress);
			
			// A null or empty expansion only logs and keeps any earlier entries.
			if(users == null || users.Count == 0)
			{
				m_log.WriteLog(LogLevel.Info, "Exploring mailing list " + m_migratedMailingList.SourceAddress + ", no results found");
				return;
			}

			foreach(var user in users)
			{
				m_log.WriteLog(LogLevel.Info, "Exploring mailing list " + m_migratedMailingList.SourceAddress + ", found user=" + user);
				m_emailAddresses.Add(user);
			}
		}

		/// <summary>
		/// Empty, so Migrate takes no action of its own for this type.
		/// </summary>
		public override void Migrate()
		{
		}
	}
}
