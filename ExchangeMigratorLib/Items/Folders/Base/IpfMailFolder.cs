/*
 * Writes migrated messages into the matching folder on the target IMAP service and sets folder
 * rights through a ZaltaVexApi object. The target folder is looked up lazily and cached for as
 * long as it still matches the master object's current IMAP service. The API object exists only
 * between ConnectToZaltavex and DisconnectFromZaltavex, and AddFolderRights throws outside that
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorJournal.Enums;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using Zaltavex.ExchangeMigratorLib.Utils;
using Zaltavex.ZaltavexUtils.Log;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorLib.Interfaces;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Base
{
	public class IpfMailFolder : IpfStoreableFolderBase
	{
		private ZaltaVexApi m_api;
		private ITargetFolder m_targetFolder;

		public IpfMailFolder(MasterObjectBase masterObject, IFolder folder, IMigrator parent)
			: base(masterObject, folder, parent)
		{
			m_log = new Logger.Helper(folder.RawFolderClass);

			// Marks this folder as Deleted Items when its id equals the id of the well-known
			// DeletedItems folder bound on the same service.
			if (folder != null && folder.Service != null)
			{
				var deletedItems = folder.Service.BindNoLog(WellKnownFolderName.DeletedItems);
				this.IsDeletedItems = deletedItems != null && folder.Id.Equals(deletedItems.Id);
			}
		}

		public bool Append(MimeContent mimeContent, List<string> imapFlags, DateTime fileCreated, out string error)
		{
			// The lock serializes appends on this folder object, including the lookup and caching
			// of m_targetFolder.
			lock (this)
			{
				ITargetFolder targetFolder = GetTargetFolder();
				if (targetFolder == null)
				{
					m_log.WriteLog(LogLevel.ERROR, "Cannot append message. Target folder not found");
					error = "Target folder not found";
					return false;
				}

				string newUid;
				// newUid and error are filled by the target folder; both are logged whether the
				// append succeeds or fails.
				bool result = targetFolder.AppendMessage(mimeContent.Content, out newUid, out error, imapFlags, fileCreated);
				if (result)
				{
					m_log.WriteLog(LogLevel.INFO, string.Format("APPEND result: {0}. UID: {1}, Flags: ({2})",
																result,
																newUid,
																string.Join(", ", imapFlags)));
				}
				else
				{
					m_log.WriteLog(LogLevel.ERROR, string.Format("APPEND result: {0}. UID: {1}, Flags: ({2}), Error: {3}",
																result,
																newUid,
																string.Join(", ", imapFlags),
																error));
				}

				return result;
			}
		}

		public override bool TargetFolderExists()
		{
			return GetTargetFolder() != null;
		}

		protected override bool AddFolderRights(IFolderPermission permission, string userName)
		{
			string[] targetAddressParts = MasterObject.TargetAddress.Split('@');
			if (m_api == null || targetAddressParts.Length < 2)
			{
				throw new InvalidOperationException("Cannot add folder rights to ZaltaVex mail folder for " + userName);
			}
			
			var path = Path.Combine(MigratorSettings.Instance.ZaltavexServerMailPath, targetAddressParts[1], targetAddressParts[0], "acl.dat").ToLowerInvariant();
			if (MigratorSettings.Instance.ZaltavexServerOsType != ZaltaVexServerOs.Windows)
			{
				path = path.Replace('\\', '/');
			}

			return m_api.SetAcl(FullPath,
							  userName,
							  MasterObject.TargetAddress,
							  "acl.dat",
							  ImapRightsBuilder.ConstructImapRights(permission));
		}

		protected override bool ConnectToZaltavex(LoginCredentials credentials)
		{
			// A second connect without a disconnect throws, mirroring the groupware folder.
			if (m_api != null)
				throw new InvalidOperationException("Previous connection to ZaltaVex Groupware was not disconnected properly");

			m_api = new ZaltaVexApi(credentials);
			return true;
		}

		protected override void DisconnectFromZaltavex()
		{
			if (m_api == null)
				throw new InvalidOperationException("Cannot disconnect from ZaltaVex Groupware. Connection doesn't exist");

			m_api = null;
		}

		private ITargetFolder GetTargetFolder()
		{
			if (MasterObject == null || MasterObject.TargetImapService == null)
			{
				m_log.WriteLog(LogLevel.ERROR, "Cannot access target folder " + FullPath + ". Missing MasterObject or TargetImapService");
				return null;
			}

			// The cached folder is reused only while CheckTargetImapService accepts the current
			// service. Otherwise it is looked up again.
			if (m_targetFolder != null && m_targetFolder.CheckTargetImapService(MasterObject.TargetImapService))
			{
				return m_targetFolder;
			}

			// A null result is cached too, so the next call repeats the lookup rather than reusing
			// a stale folder.
			m_targetFolder = MasterObject.TargetImapService.GetTargetFolder(FullPath);
			var logLevel = (m_targetFolder == null) ? LogLevel.ERROR : LogLevel.TRACE;
			m_log.WriteLog(logLevel, "Folder " + FullPath + " " + ((m_targetFolder == null) ? "NOT " : "") + "found on target");

			return m_targetFolder;
		}
	}
}
