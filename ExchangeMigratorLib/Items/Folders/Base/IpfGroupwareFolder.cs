/*
 * Manages a mailbox folder's counterpart in the ZaltaVex groupware store: it deletes migrated
 * items, modifies and deletes the folder, and sets folder rights there, keeping the migration
 * journal and statistics in step. Two kinds of connection are used. PerformGroupwareAction opens a
 * short-lived superuser session for each single action. ConnectToZaltavex and
 * DisconnectFromZaltavex hold one session in m_groupwareCom and m_gid, which AddFolderRights and
 * DoRecreateFolder need. GetGroupwareAccess builds a third, cached session and records the group
 * and folder ids in GwGid and GwFid.
 */
using System;
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.Groupware;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using Zaltavex.ExchangeMigratorLib.Utils;
using Zaltavex.ZaltavexUtils.Log;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Interfaces;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Base
{
	public class IpfGroupwareFolder : IpfStoreableFolderBase
	{
		/// <summary>
		/// Error code from GetLastError that DoRecreateFolder treats as "folder already exists".
		/// </summary>
		private static readonly int E_DIRECTORY_ALREADY_EXISTS = 27;
		/// <summary>
		/// Session cached by GetGroupwareAccess. It is kept only once login, group and folder all
		/// opened.
		/// </summary>
		private ZaltaVexGroupware m_groupwareAccess;
		/// <summary>
		/// Session owned by the ConnectToZaltavex/DisconnectFromZaltavex pair. It is non-null only
		/// between those two calls.
		/// </summary>
		private ZaltaVexGroupware m_groupwareCom;
		private string m_gid;

		public IpfGroupwareFolder(MasterObjectBase masterObject, IFolder rawFolderData, IMigrator parent)
			: base(masterObject, rawFolderData, parent)
		{
			// A null rawFolderData is allowed here, so the log label falls back to a fixed text.
			m_log = new Logger.Helper(rawFolderData == null ? "Unknown (Deleted?) Folder" : rawFolderData.RawFolderClass);
		}

		public IpfGroupwareFolder(IpfFolderBase folder)
			: base(folder)
		{
		}

		/// <summary>
		/// Processes the ids in queue order and stops at the first failed delete. Ids after that
		/// one are left untouched. An id with no groupware oid in the journal is only marked failed
		/// and skipped.
		/// </summary>
		protected override void DeleteItems(string migratedObject, Queue<string> itemIdList, MigrationContext ctx)
		{
			foreach (string itemId in itemIdList)
			{
				var oid = JournalOperator.Instance.GetItemOid(migratedObject, Fid, itemId);
				if (string.IsNullOrEmpty(oid))
				{
					Statistics.SetItemStatus(MasterObjectStatistics, Fid, itemId, Statistics.StatusType.FAILED, "Missing ZaltaVex groupware ID");

					m_log.WriteLog(LogLevel.ERROR, "Cannot delete item " + itemId + " from " + migratedObject +
												   " folder " + Name + ". Item has null ZaltaVex ID");
					continue;
				}

				// Each item gets its own superuser session, and the folder is reopened by FullPath
				// inside it.
				var result = PerformGroupwareAction(ctx.Credentials,
				(groupware, gid) =>
				{
					var fid = groupware.OpenFolder(gid, FullPath);
					var deleteResult = groupware.DeleteItem(fid, oid);
					// The API answers with a numeric string: "1" gives true, "0" gives false, and
					// any other integer is also true. Non-numeric text makes Convert throw, and
					// the outer catch then sends it to the exception handler below, so the result
					// is false.
					var success = !string.IsNullOrEmpty(deleteResult) && Convert.ToBoolean(Convert.ToInt32(deleteResult));

					if (!success)
						Statistics.SetItemStatus(MasterObjectStatistics, Fid, itemId, Statistics.StatusType.FAILED, "ZaltaVex API call failed");

					return success;
				},
				(ex) =>
				{
					Statistics.SetItemStatus(MasterObjectStatistics, Fid, itemId, Statistics.StatusType.FAILED, ex.Message);
					m_log.WriteLog(LogLevel.ERROR, "Failed to delete item " + itemId + " from folder " + Name +
												   ". Error: " + ex.Message);
				});

				m_log.WriteLog(result ? LogLevel.INFO : LogLevel.ERROR, string.Format("Delete item {0} with oid={1} from {2} folder {3} result: {4}",
																					  itemId, oid, migratedObject, Name, result));
				// The journal entry is removed only after the groupware delete succeeded, so a
				// failed item can be retried later.
				if (result)
				{
					JournalOperator.Instance.DeleteItem(migratedObject, Fid, itemId);
					Statistics.ChangeState(MasterObjectStatistics, Fid, itemId, Statistics.MigrationState.Migrated);
				}
				else
				{
					return;
				}
			}
		}

		/// <summary>
		/// Requires the folder to be in the journal first. The journal path is updated only after
		/// SaveItem succeeds.
		/// </summary>
		public bool Modify(string migratedObject, MigrationContext ctx)
		{
			m_log.WriteLog(LogLevel.DEBUG, "Modifying folder " + FullPath + " (" + Fid + ")");

			if (!JournalOperator.Instance.FolderExists(migratedObject, Fid))
			{
				m_log.WriteLog(LogLevel.ERROR, "Folder " + FullPath + " doesn't exist");
				MasterObjectStatistics.FolderStats[Fid].StatusMsg = "Folder doesn't exist in journal";
				return false;
			}

			if (!SaveItem(ctx))
			{
				m_log.WriteLog(LogLevel.ERROR, "Unable to save folder " + FullPath);
				return false;
			}

			JournalOperator.Instance.UpdateFolder(migratedObject, Fid, FullPath);
			m_log.WriteLog(LogLevel.TRACE, "Folder " + FullPath + " modified in ZaltaVex");

			return true;
		}

		/// <summary>
		/// Returns the cached session when one exists, or when context is null; in that case the
		/// result can be null with an empty statusMsg. On each failure path the new session is
		/// disposed and null is returned, because the cache is still empty at that point. Note that
		/// GwGid is assigned even if later steps fail.
		/// </summary>
		public ZaltaVexGroupware GetGroupwareAccess(MigrationContext context, out string statusMsg)
		{
			if (m_groupwareAccess != null || context == null)
			{
				statusMsg = string.Empty;
				return m_groupwareAccess;
			}

			ZaltaVexGroupware groupwareAccess = new ZaltaVexGroupware(context.Credentials);
			if (!groupwareAccess.LoginAsSuperuser(MasterObject.TargetAddress))
			{
				m_log.WriteLog(LogLevel.ERROR, "Attempt to login to ZaltaVex groupware failed");
				statusMsg = "Cannot login to ZaltaVex Groupware";
				groupwareAccess.Dispose();
				return m_groupwareAccess;
			}

			GwGid = groupwareAccess.OpenGroup("*");
			if (string.IsNullOrEmpty(GwGid))
			{
				m_log.WriteLog(LogLevel.ERROR, "Attempt to open default group failed");
				statusMsg = "Cannot open default group in ZaltaVex groupware";
				groupwareAccess.Dispose();
				return m_groupwareAccess;
			}

			GwFid = groupwareAccess.OpenFolder(GwGid, FullPath);
			if (String.IsNullOrEmpty(GwFid))
			{
				m_log.WriteLog(LogLevel.ERROR, "Folder " + FullPath + " doesn't exist in target, but should be there. Migrator will try to create it");
				// If the folder is missing, one creation attempt is made through a separate call
				// with the same credentials, then the folder is reopened in this session.
				if (CreateFolder(context.Credentials))
				{
					GwFid = groupwareAccess.OpenFolder(GwGid, FullPath);
				}
			}

			if (string.IsNullOrEmpty(GwFid))
			{
				m_log.WriteLog(LogLevel.ERROR, "Attempt to open groupware folder " + FullPath + " failed");
				statusMsg = "Cannot open groupware folder";
				groupwareAccess.Dispose();
				return m_groupwareAccess;
			}

			m_groupwareAccess = groupwareAccess;
			statusMsg = string.Empty;
			return m_groupwareAccess;
		}

		/// <summary>
		/// Deletes in groupware before removing the journal entry, so a failed remote delete leaves
		/// the journal record in place.
		/// </summary>
		public bool Delete(string user, MigrationContext ctx)
		{
			if (!JournalOperator.Instance.FolderExists(user, Fid))
			{
				m_log.WriteLog(LogLevel.ERROR, "Cannot delete folder " + FullPath + ". It doesn't exist");
				MasterObjectStatistics.FolderStats[Fid].StatusMsg = "Folder doesn't exist";
				return false;
			}

			if (!DeleteFolder(ctx.Credentials))
			{
				m_log.WriteLog(LogLevel.ERROR, "Unable to delete folder " + FullPath + " in ZaltaVex");
				return false;
			}

			JournalOperator.Instance.DeleteFolder(user, Fid);
			m_log.WriteLog(LogLevel.INFO, "Folder " + FullPath + " deleted from Zaltavex and from journal");
			return true;
		}

		/// <summary>
		/// Maps an Outlook folder class to a groupware folder type letter. For example, "IPF.Task"
		/// gives "T", and any unlisted class such as "IPF.Note" falls to "M". The comparison is
		/// exact and case-sensitive.
		/// </summary>
		public static string GetGroupwareFolderId(string folderClass)
		{
			switch (folderClass)
			{
				case "IPF.Appointment":
					return "E";
				case "IPF.Contact":
					return "C";
				case "IPF.Task":
					return "T";
				case "IPF.StickyNote":
					return "N";
				case "IPF.ShortcutFolder":
					return "F";
				case "IPF.Note.OutlookHomepage":
					return "";

				default:
					return "M";
			}
		}

		private bool DeleteFolder(LoginCredentials credentials)
		{
			
			return PerformGroupwareAction(credentials,
				(groupwareCom, gid) =>
				{
					var result = groupwareCom.DeleteFolder(gid, FullPath);
					var success = !String.IsNullOrEmpty(result) && System.Convert.ToBoolean(System.Convert.ToInt32(result));

					if (!success)
						MasterObjectStatistics.FolderStats[Fid].StatusMsg = "DeleteFolder() API call failed";

					return success;
				},
				(ex) =>
				{
					MasterObjectStatistics.FolderStats[Fid].StatusMsg = ex.Message;
					m_log.WriteLog(LogLevel.ERROR, "Deleting folder failed: " + ex.Message + ", " + ex.StackTrace);

				});
		}

		/// <summary>
		/// Logs in, opens the group, runs the action and always logs out, all inside one disposable
		/// session. A failed login returns false without calling exAction. Exceptions thrown by the
		/// action itself are also caught here and passed to exAction.
		/// </summary>
		private bool PerformGroupwareAction(LoginCredentials credentials, 
									   Func<ZaltaVexGroupware, string, bool>  groupwareAction, 
									   Action<Exception>  exAction)
		{
			try
			{
				using (ZaltaVexGroupware groupwareCom = new ZaltaVexGroupware(credentials))
				{
					if (groupwareCom.LoginAsSuperuser(MasterObject.TargetAddress))
					{
						string gid = groupwareCom.OpenGroup("");
						try
						{
							return groupwareAction(groupwareCom, gid);
						}
						finally
						{
							groupwareCom.LogoutUser();
						}
					}

					m_log.WriteLog(LogLevel.ERROR, "Unable to login as a superuser");
				}
			}
			catch (Exception ex)
			{
				exAction(ex);
			}

			return false;
		}

		/// <summary>
		/// Needs an open m_groupwareCom session. It reports whether FullPath is listed among the
		/// folders of the given type.
		/// </summary>
		private bool CheckFolderType(string folderType)
		{
			var folderList = m_groupwareCom.GetFolderListOfType(m_gid, folderType);
			return folderList.Contains(FullPath);
		}

		/// <summary>
		/// Reuses an existing connection and leaves it open. If no connection exists, it opens one
		/// and closes it again in finally. When creation fails with the already-exists code, the
		/// result depends on whether the existing folder has the requested type.
		/// </summary>
		private bool DoRecreateFolder(string folderType)
		{
			bool disconnectAfterAction = false;
			if (m_groupwareCom == null)
			{
				disconnectAfterAction = ConnectToZaltavex(MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials());

				if (!disconnectAfterAction)
					return false;
			}

			try
			{
				var result = ZaltaVexCom.BoolResult(m_groupwareCom.CreateFolder(m_gid, FullPath, folderType));
				if (!result)
				{
					int errCode;
					if (int.TryParse(m_groupwareCom.GetLastError(), out errCode) && errCode == E_DIRECTORY_ALREADY_EXISTS)
					{
						// yes, folder exists, but have we selected a correct type?
						return CheckFolderType(folderType);
					}
				}

				return result;
			}
			finally
			{
				if (disconnectAfterAction)
					DisconnectFromZaltavex();
			}
		}

		protected override bool ConnectToZaltavex(LoginCredentials credentials)
		{
			// Only one held connection is allowed at a time. A second connect without a disconnect
			// throws.
			if (m_groupwareCom != null)
				throw new InvalidOperationException("Previous connection to ZaltaVex Groupware was not disconnected properly");

			m_groupwareCom = new ZaltaVexGroupware(credentials);
			if (m_groupwareCom.LoginAsSuperuser(MasterObject.TargetAddress))
			{
				m_gid = m_groupwareCom.OpenGroup("*");
				if (!string.IsNullOrEmpty(m_gid))
					return true;
			}

			// On failed login or an empty group id, the session is released and the field is
			// cleared so a later connect can run.
			m_groupwareCom.Dispose();
			m_groupwareCom = null;
			return false;
		}

		protected override bool AddFolderRights(IFolderPermission permission, string mailbox)
		{
			if (m_groupwareCom == null || string.IsNullOrEmpty(m_gid))
				throw new InvalidOperationException("Cannot add folder rights to ZaltaVex Groupware. Connection not established");

			var rights = GroupwareRightsBuilder.ConstructGroupwareRights(permission);
			var result = m_groupwareCom.AddFolderRights(m_gid, FullPath, mailbox, rights);
			m_log.WriteLog(LogLevel.INFO, "Adding folder rights " + rights + " to groupware folder " + FullPath +
										  ", group " + m_gid + ", mailbox " + mailbox + " - result: " + result);
			// An empty reply or "0" counts as failure; any other reply counts as success.
			if (String.IsNullOrEmpty(result) || result.Equals("0"))
			{
				MasterObjectStatistics.FolderStats[Fid].StatusMsg = "AddFolderRights() API call failed";
				return false;
			}
			
			return true;
		}

		protected override void DisconnectFromZaltavex()
		{
			if (m_groupwareCom == null)
				throw new InvalidOperationException("Cannot disconnect from ZaltaVex Groupware. Connection doesn't exist");

			m_groupwareCom.LogoutUser();
			m_groupwareCom.Dispose();
			m_groupwareCom = null;
			// Clearing m_gid makes AddFolderRights refuse to run until the next connect.
			m_gid = string.Empty;
		}

		protected override bool RecreateFolder()
		{
			var folderType = GetGroupwareFolderId(m_rawFolder.FolderClass);
			
			// Only the "F" and "" types, the shortcut and homepage classes, go on to recreation.
			// Every other class returns true without contacting the server.
			if (!folderType.Equals("F") && !folderType.Equals(""))
				return true;

			return DoRecreateFolder(folderType);
		}
	}
}
