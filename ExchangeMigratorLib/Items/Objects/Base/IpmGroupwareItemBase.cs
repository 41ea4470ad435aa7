/*
 * Saves a groupware item into the target system through a shared routine that subclasses call with
 * a typed wrapper and a save delegate. DoSaveItem checks the parent folder, substitutes a
 * restoration folder for deleted items when settings allow, verifies the wrapper type, opens
 * groupware access and validates the body. It then runs the save action and records per-item
 * statistics. m_canBeDeleted is cleared on entry and set only when a non-empty oid exists
 * afterwards, which gates DeleteItem and DoGetVersit in the base class.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.Items.Folders;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers.Base;
using Zaltavex.ZaltavexUtils.Log;
using System;
using static Zaltavex.ExchangeMigratorDefs.Items.Stats.Statistics;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects.Base
{
	/// <summary>
	/// Абстрактный класс элемента письма
	/// </summary>
	public abstract class IpmGroupwareItemBase : IpmItemBase
	{
		public IpmGroupwareItemBase(IpfStoreableFolderBase parentFolder, IItem item, string oid, string logName) : base(parentFolder, item, oid, logName)
		{

		}

		protected bool DoSaveItem<WrapperType>(
			MigrationContext context,
			Action<ZaltaVexGroupware, string, string> action,
			string alternativeFilename = null,
			Action<ZaltaVexGroupware, WrapperType, IpfGroupwareFolder> attachmentsAction = null) where WrapperType : ItemWrapper
		{
			// Cleared before any check, so every early return leaves the item non-deletable and
			// DoGetVersit returns an empty string.
			m_canBeDeleted = false;

			if (ParentFolder == null)
			{
				m_log.WriteLog(LogLevel.ERROR, "Cannot save item. Parent folder is null");
				// The "Missing folder" statistics entry is added only once, then reused as the
				// folder key for every item without a parent.
				if (!MasterObjectStatistics.FolderStats.ContainsKey("Missing folder"))
				{
					MasterObjectStatistics.FolderStats.Add(
						"Missing folder",
						new Statistics.FolderStats("Missing folder", "Missing folder", "Missing folder", MigrationAction.Migrate, false));
				}

				Statistics.SetItemStatus(MasterObjectStatistics, "Missing folder", m_item.Id, StatusType.FAIL, "Parent folder is null");
				return false;
			}

			SetMigrationContext(context);

			var groupwareFolder = ParentFolder as IpfGroupwareFolder;
			if (groupwareFolder == null)
			{
				// Item is not in groupware folder. If it is deleted item, and we are configured to restore it, restore it
				if (ParentFolder.IsDeletedItems && MigratorSettings.Instance.IncludeDeletedGroupware)
				{
					// Deleted items outside a groupware folder get a restoration folder built from
					// the parent, typed RemovedFolder.
					groupwareFolder = new ItemRestorationFolder(ParentFolder);
				}
				else
				{
					// AlternativeSave only logs and returns true, so the caller sees success
					// although nothing was stored.
					return AlternativeSave(alternativeFilename);
				}
			}

			// The as-cast yields null both when no wrapper was loaded and when it has another
			// type; each case gets its own log message.
			var wrapper = m_itemWrapper as WrapperType;
			if (wrapper == null)
			{
				if (m_itemWrapper == null)
				{
					m_log.WriteLog(LogLevel.ERROR,
						string.Format("Cannot save item. Invalid wrapper object: expected is {0}, but have null", typeof(WrapperType)));
				}
				else
				{
					m_log.WriteLog(LogLevel.ERROR,
						string.Format("Cannot save item. Invalid wrapper object: expected is {0}, but have {1}", typeof(WrapperType), m_itemWrapper.GetType()));
				}
				Statistics.SetItemStatus(MasterObjectStatistics, groupwareFolder.Fid, m_item.Id, StatusType.FAIL, "Invalid item wrapper");
				return false;
			}

			string statusMsg;
			var groupware = groupwareFolder.GetGroupwareAccess(context, out statusMsg);
			if (groupware == null)
			{
				m_log.WriteLog(LogLevel.ERROR, "Cannot save item. Failed to gain access to groupware folder " + groupwareFolder.Name + " in target system");
				Statistics.SetItemStatus(MasterObjectStatistics, groupwareFolder.Fid, m_item.Id, StatusType.FAIL, statusMsg);
				return false;
			}
			else
			{
				// The access object is linked to this item before the save action runs.
				groupware.IpmItem = this;
			}

			try
			{
				// A skipped item returns false but is recorded as PASS with the wrapper's
				// explanation.
				if (wrapper.SkipItem(out string stExplanation))
				{
					m_log.WriteLog(LogLevel.DEBUG, "Skipped item save: " + stExplanation);
					Statistics.SetItemStatus(MasterObjectStatistics, groupwareFolder.Fid, m_item.Id, StatusType.PASS, stExplanation);
					return false;
				}

				var itemBody = wrapper.GetItemBody();
				// Any body containing this marker text fails on purpose with status "Intentionally
				// failed".
				if (itemBody.Contains("Migrator: Fail Me"))
				{
					m_log.WriteLog(LogLevel.ERROR, "Cannot save item. Intentionally failed");
					Statistics.SetItemStatus(MasterObjectStatistics, groupwareFolder.Fid, m_item.Id, StatusType.FAIL, "Intentionally failed");
					return false;
				}

				// An empty body is accepted only for document wrappers.
				if (itemBody.Length == 0 && !(m_itemWrapper is DocumentWrapper))
				{
					m_log.WriteLog(LogLevel.ERROR, "Cannot save item. Missing item body");
					Statistics.SetItemStatus(MasterObjectStatistics, groupwareFolder.Fid, m_item.Id, StatusType.FAIL, "Missing item body");
					return false;
				}

				action(groupware, itemBody, groupwareFolder.GwFid);

				// Save to ZaltaVex complete
				if (string.IsNullOrEmpty(m_oid) || m_oid.Equals("0"))
				{
					// After the action, an oid that is empty or "0" counts as a failed save.
					m_log.WriteLog(LogLevel.ERROR, "Failed to save to ZaltaVex");
					Statistics.SetItemStatus(MasterObjectStatistics, groupwareFolder.Fid, m_item.Id, StatusType.FAIL, "Cannot save to ZaltaVex");
					return false;
				}

				// The size recorded is the body's character count, not its encoded byte length.
				Statistics.AddDataSize(MasterObjectStatistics, groupwareFolder.Fid, m_item.Id, Convert.ToUInt64(itemBody.Length));
			}
			catch (Exception e)
			{
				var log = "Other error";
				// Flags set earlier, for example by CheckSocketException, take priority over the
				// exception dump when choosing the status text.
				if (SocketError) { log = "Socket error"; }
				else if (TimeoutError) { log = "Timeout error"; }
				else { log = LogUtils.DumpException(e); }

				m_log.WriteLog(LogLevel.ERROR, "Attempt to save item failed: " + log);

				Statistics.SetItemStatus(MasterObjectStatistics, groupwareFolder.Fid, m_item.Id, StatusType.FAIL, log);
				return false;
			}

			// Everything fine, migration can continue
			m_canBeDeleted = !string.IsNullOrEmpty(m_oid);

			// The MIGRATED state and the attachments action happen only for a saved oid; the
			// attachments action does not change the return value.
			if (m_canBeDeleted)
			{
				Statistics.ChangeState(MasterObjectStatistics, groupwareFolder.Fid, m_item.Id, MigrationState.MIGRATED);
				if (attachmentsAction != null)
				{
					attachmentsAction(groupware, wrapper, groupwareFolder);
				}
			}

			return m_canBeDeleted;
		}
	}
}
