/*
 * Runs the migration of one mailing list or user group through the IMigrator workflow. CreateItem
 * has to run first, because it builds the master object that Explore and Migrate use, choosing the
 * type from the runtime type of the migrated item. Explore records the list in the journal, then
 * explores and migrates the master object; Migrate saves it under a path built from the server
 * location, source domain and source username, and records the list as migrated only when the save
 * succeeds. The folder-related IMigrator members do nothing or return empty defaults.
 */
using System.IO;

using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ZaltavexUtils.Log;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorLib.MasterObjects;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using Zaltavex.ExchangeMigratorLib.Interfaces;

namespace Zaltavex.ExchangeMigratorLib.MigrationCore.Migrators
{
	public class GroupMigration : IMigrator
	{
		/// <summary>
		/// Set only by CreateItem; remains null until a MailingList or UserGroup item has been
		/// created.
		/// </summary>
		private MasterObjectBase m_group;
		private readonly string m_path;
		private bool m_isMigrated;
		public IService Service { get; }
		protected MigratedItem m_migratedItem;

		ExchangeMigratorDefs.Items.Stats.Statistics.MasterObjectStats IMigrator.Statistics { get; set; }

		#region Constructors

		public GroupMigration(IService service, MigratedItem migratedItem)
		{
			m_migratedItem = migratedItem;
            Service = service;
			// For example, server location L, domain "corp.local" and user "sales" give
			// L\corp.local\sales on Windows.
			m_path = Path.Combine(MigratorSettings.Instance.ZaltavexServerLocation, m_migratedItem.SourceDomain, m_migratedItem.SourceUsername);
		}

		#endregion

		#region Public Methods

		public void Explore()
		{
			// The journal entry is added before exploration, so the list is recorded even if
			// exploring fails.
			JournalOperator.Instance.AddMailingList(m_migratedItem.SourceAddress);
			m_isMigrated = false;

			if (m_isMigrated)
			{
				return;
			}

			m_group.Explore();
			// Exploring also runs the master object's own Migrate step; saving happens separately
			// in Migrate.
			m_group.Migrate();
		}

		public void Migrate()
		{
			if (m_isMigrated)
			{
				return;
			}

			var context = new MigrationContext(MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials(),
				MigratorSettings.Instance.GetGroupwareContext());

			// On failure the method returns before journaling, so the journal marks only lists
			// that were saved.
			if (!m_group.SaveItem(m_path, context))
			{
				Logger.Instance.WriteLog("Failed to save MailingList");
				return;
			}

			JournalOperator.Instance.MailingListMigrated(m_migratedItem.SourceAddress);
		}

		public void AfterMigration()
		{
		}

		/// <summary>
		/// Returns the current m_group; a migrated item that is neither a mailing list nor a group
		/// leaves it unchanged.
		/// </summary>
		public object CreateItem()
		{
			switch (m_migratedItem)
			{
				case MigratedMailingList mailingList:
					m_group = new MailingList(mailingList, Service);
					break;
				case MigratedGroup group:
					m_group = new UserGroup(group, Service);
					break;
			}

			return m_group;
		}

		public void Abort()
		{
		}
		#endregion
		#region Not Implemented

		//This is not in scope of group migration
		public void EnqueueAlreadyMigratedFolder(Items.Folders.Base.IpfStoreableFolderBase folder)
		{
		}

		//This is not in scope of group migration
		public void EnqueueNewFolder(Items.Folders.Base.IpfStoreableFolderBase folder)
		{
		}

		//This is not in scope of group migration
		public void EnqueueModifiedFolder(Items.Folders.Base.IpfGroupwareFolder folder)
		{
		}

		//This is not in scope of group migration
		public void EnqueueDeletedFolder(Items.Folders.Common.IpfRemovedFolder folder)
		{
		}

		public Items.Folders.Base.IpfStoreableFolderBase GetFolder(string folderId)
		{
			return null;
		}
		public void AddSkippedFolder(IFolder folder)
		{
		}

		public bool IsInSkippedFolders(string id)
		{
			return false;
		}

		public string SkippedFolderPath(string id)
		{
			return null;
		}
		#endregion
	}
}
