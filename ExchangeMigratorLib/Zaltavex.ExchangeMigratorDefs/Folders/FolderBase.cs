/*
 * Works out item-level changes in one source folder between sync rounds by comparing a sync state
 * of ID-hash pairs with the items fetched from the server. Subclasses do the server access,
 * hashing and item wrapping through the abstract members. SyncItems checks the folder class, loads
 * previously failed items from the journal on a first round, and parses the old state. It then
 * lets DownloadMessagesInfo fill the server-state map and the set of downloaded IDs, and
 * classifies items as deleted, new or modified. The server-state map, failed list and first-round
 * flag persist between calls, so a paged sync runs until MoreChangesAvailable is false, and the
 * next call then starts a new first round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zaltavex.ExchangeMigratorLib.Items;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Microsoft.Exchange.WebServices.Data;
using ChangeType = Microsoft.Exchange.WebServices.Data.ChangeType;

namespace Zaltavex.ExchangeMigratorDefs.Folders
{
	/// <summary>
	/// Subclasses must set m_folder before calling SyncItems, which throws while it is null.
	/// </summary>
	public abstract class FolderBase<RawFolderType, RawItemType> where RawFolderType : class
	{
		protected abstract void UpdateFailedItemList(ref Dictionary<string, string> failedItemList);
		protected abstract bool IsItemId(string str);
		protected abstract long GetItemId(RawItemType item);
		protected abstract void DownloadMessagesInfo(bool firstRoundSync, Dictionary<string, string> failedItemList,
			Dictionary<string, string> previousSyncState, ItemChangeCollectionBase<IItem> itemChangeCollection,
			ref Dictionary<string, RawItemType> serverState, out HashSet<long> downloadedList, out Dictionary<string, string> newSyncState);
		protected abstract IItem CreateItemWrapper(RawItemType rawItem, out string itemHash);
		protected abstract String DetectFolderClass();
		protected abstract bool SkipMessage(ChangeType change, RawItemType rawItem);
		protected abstract bool CheckSizeLimit(RawItemType rawItem);
		protected abstract string GetName(RawFolderType rawFolder);
		protected abstract long GetItemCount(RawFolderType rawFolder);

		public string Id { get; protected set; }
		public string MasterObjectName { get; set; }

		/// <summary>
		/// Detection runs until it returns a non-empty class, which is then cached; an empty result
		/// is never cached, so every read retries detection and throws again.
		/// </summary>
		public string FolderClass
		{
			get
			{
				try
				{
					if (!string.IsNullOrEmpty(m_folderClass))
					{
						return m_folderClass;
					}
					m_folderClass = DetectFolderClass();
				}
				catch (Exception e)
				{
					throw new Exception("Folder class detector failed", e);
				}

				if (string.IsNullOrEmpty(m_folderClass))
				{
					throw new Exception("Folder class detector failed");
				}

				return m_folderClass;
			}
		}

		public string RawFolderClass
		{
			get { return FolderClass; }
		}

		#region Protected fields
		protected RawFolderType m_folder = null; // Folder on source server
		#endregion

		#region Private field
		/// <summary>
		/// Keys of previously failed items from the journal. An empty value makes the item count as
		/// new and a non-empty value forces it to count as modified. It stays null unless the
		/// journal returns entries.
		/// </summary>
		private Dictionary<string, string> m_failedItemList = null;
		private Zaltavex.ZaltavexUtils.Log.Logger.Helper m_log = new Zaltavex.ZaltavexUtils.Log.Logger.Helper("FolderBase");
		private string m_folderClass = string.Empty;
		/// <summary>
		/// True until a round ends with more pages pending; it is set back once the paged sync
		/// completes.
		/// </summary>
		private bool m_firstRoundSync = true;
		/// <summary>
		/// Map from item key to raw item, passed by reference to DownloadMessagesInfo on each call;
		/// deletions are found by comparing it with the previous sync state.
		/// </summary>
		private Dictionary<string, RawItemType> m_serverState = new Dictionary<string, RawItemType>();
		#endregion

		/// <summary>
		/// Syncs all changes in folder content with server
		/// </summary>
		/// <param name="syncState">A string that was returned by the most recent call to SyncItems or Subscribe.</param>
		/// <returns>A list of changes match in folder</returns>
		public IChangeCollection<IItemChange> SyncItems(string syncState)
		{
			if (m_folder == null)
			{
				throw new InvalidOperationException("Missing folder in SyncItems");
			}

			var itemChangeCollection = new ItemChangeCollectionBase<IItem>();

			// Homepage folders return an empty collection before any sync state is parsed or set.
			if(SkipItemSync())
			{
				return itemChangeCollection;
			}

			if (!IsFolderSupported())
			{
				m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Error, "Folder of class type " + RawFolderClass + " is not supported");
				return itemChangeCollection;
			}

			m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Info,
				$"{GetName(m_folder)} contain {GetItemCount(m_folder)} items");

			#region Analyze previous sync state
			// Init failed item list
			if (m_firstRoundSync && MigratorSettings.Instance.MigrateFailedItemsOnceAgain)
			{
				// Loaded only on a first round, so the later pages of a paged sync reuse the same
				// list.
				InitFailedItemList();
			}

			// Parse previous state of folder (parameter is string to be independent of source of sync state)
			Dictionary<string, string> previousSyncState = null;

			ParsePreviousSyncState(syncState, out previousSyncState);


			var downloadedList = new HashSet<long>();
			Dictionary<string, string> newSyncState = null;

			DownloadMessagesInfo(m_firstRoundSync, m_failedItemList, previousSyncState, itemChangeCollection, ref m_serverState, out downloadedList, out newSyncState);


			#endregion Parse sync state

			try
			{
				// Detect deleted items
				if (!itemChangeCollection.MoreChangesAvailable && IsGroupwareFolder())
				{
					// Deletions are looked for only after the last page, and only in groupware
					// folders. A key from the old state that is missing on the server is dropped
					// from the new state and reported as deleted, unless IsItemId rejects it.
					foreach (var previousItem in previousSyncState.Where(previousItem => !m_serverState.ContainsKey(previousItem.Key)))
					{
						// Skip entries without a valid item identifier
						if (!IsItemId(previousItem.Key))
						{
							continue;
						}

						m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Normal,
							"Deleted item ID=" + previousItem.Key + " " +
							(IsGroupwareFolder() ? "" : "NOT ") + "added to change list");
						newSyncState.Remove(previousItem.Key);
						itemChangeCollection.AddDeletedItem(previousItem.Key);
					}
				}

				// detect added or modified items
				foreach (var serverItem in m_serverState.Where(serverItem => downloadedList.Contains(GetItemId(serverItem.Value))))
				{
					// Only items whose ID DownloadMessagesInfo placed in downloadedList reach this
					// point.
					ChangeType changeType = ChangeType.Update;

					try
					{
						var processFailedItemAgain = m_failedItemList != null && m_failedItemList.ContainsKey(serverItem.Key);
						// Example: previous state {"5":"abc"} and failed list {"5":""} make item 5
						// a Create although its key is known. With {"5":"x"} it instead falls
						// through to the modified check and is forced to be reported as modified.
						var itemWasPreviouslyFailed = !previousSyncState.ContainsKey(serverItem.Key) ||
													  (processFailedItemAgain &&
													   String.IsNullOrEmpty(m_failedItemList[serverItem.Key]));

						changeType = itemWasPreviouslyFailed ? ChangeType.Create : ChangeType.Update;

						if (SkipMessage(changeType, serverItem.Value))
						{
							continue;
						}

						// The wrapper also yields the hash that is stored in the new sync state
						// and compared with the old one.
						var item = CreateItemWrapper(serverItem.Value, out var itemHash);

						if (itemWasPreviouslyFailed)
						{
							// A new item that is already in the new state is reported again only
							// when it comes from the failed list; otherwise it is skipped as a
							// duplicate.
							if (newSyncState.ContainsKey(serverItem.Key))
							{
								if (!processFailedItemAgain)
								{
									m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Error,
										"New sync state already contain item with ID=" + serverItem.Key +
										". Duplicity skipped");
									continue;
								}

								// Already exists in sync state - failed item is reported as new again
							}
							else
							{
								newSyncState.Add(serverItem.Key, itemHash);
							}

							m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Normal,
								"New item ID=" + serverItem.Key + " added to change list");
							itemChangeCollection.AddNewItem(item);
							continue;
						}

						// detect modified items
						var itemIsModified = !previousSyncState[serverItem.Key].Equals(itemHash) ||
											 (processFailedItemAgain &&
											  !String.IsNullOrEmpty(m_failedItemList[serverItem.Key]));


						// Indexing previousSyncState is safe here because keys missing from it
						// took the Create branch above. The new hash is stored even when the
						// folder type or size limit keeps the item out of the change list, so it
						// is not seen as modified next round.
						if (itemIsModified)
						{
							m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Normal,
								"Modified item ID=" + serverItem.Key + " " +
								(IsGroupwareFolder() ? "" : "NOT ") +
								"added to change list");
							if (IsGroupwareFolder())
							{
								var withinSizeLimit = CheckSizeLimit(serverItem.Value);

								if (withinSizeLimit)
								{
									itemChangeCollection.AddModifiedItem(item);
								}
							}

							// Update sync state
							newSyncState[serverItem.Key] = itemHash;

							continue;
						}

						m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Debug,
							"Item ID=" + serverItem.Key + " skipped. It didn't change.")
							;
					}
					catch(AggregateException exc)
					{
						// An error on one item is logged and the loop moves on to the next item.
						m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Error,
							"Item ID=" + serverItem.Key + " NOT migrated due to one or more error: " + exc.ToString());
					}
					catch (Exception ex)
					{
						m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Error,
							"Item ID=" + serverItem.Key + " NOT migrated due to error: " + ex.ToString());
					}
				}
			}
			finally // try analyze all items 
			{
				#region update Failed Item List
				// Runs even when the analysis above throws, so the failed list, new sync state and
				// round flag are still updated.
				UpdateFailedItemList(ref m_failedItemList);
				#endregion

				itemChangeCollection.SetSyncState(newSyncState);
				// Stays false while pages remain, so the failed list is not reloaded and
				// DownloadMessagesInfo is told the sync is mid-way.
				m_firstRoundSync = !itemChangeCollection.MoreChangesAvailable;
			}

			return itemChangeCollection;

		}

		/// <summary>
		/// Virtual, so subclasses can widen or narrow this list of supported IPF classes.
		/// </summary>
		protected virtual bool IsFolderSupported()
		{
			switch (FolderClass)
			{
				case "IPF.Journal":
				case "IPF.Contact":
				case "IPF.StickyNote":
				case "IPF.ShortcutFolder":
				case "IPF.Appointment":
				case "IPF.Task":
				case "IPF.Note":
				case "IPF.Note.OutlookHomepage":
					return true;
				default:
					m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Debug, "Migration of items in " + RawFolderClass + " folder not implemented");
					return false;
			}
		}

		protected bool IsGroupwareFolder()
		{
			return IpfFolderBase.IsGroupwareFolder(FolderClass);
		}

		/// <summary>
		/// Parses sync state with known list of changes
		/// </summary>
		/// <param name="syncState">Input value for parse</param>
		/// <param name="previousSyncState">Map of item ID to item hash</param>
		protected void ParsePreviousSyncState(string syncState, out Dictionary<string, string> previousSyncState)
		{
			// A null state yields an empty map, so every server item counts as new. Example:
			// "12-ab|13|12-cd|1-2-3" gives {12:"ab", 13:""}. The second 12 is logged and skipped,
			// "1-2-3" splits into three parts and is rejected, and empty tokens from doubled or
			// edge pipes are ignored.
			previousSyncState = new Dictionary<string, string>();
			if (syncState == null)
			{
				return;
			}
			var tokens = syncState.Split('|');
			foreach (var token in tokens)
			{
				if (!string.IsNullOrEmpty(token))
				{
					var idAndHash = token.Split('-');
					if (idAndHash.Length >= 1 && idAndHash.Length <= 2)
					{
						if (previousSyncState.ContainsKey(idAndHash[0]))
						{
							m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Error, "Previous sync state contains duplicit ID=" + idAndHash[0] + ". Skipping second");
						}
						else
						{
							previousSyncState.Add(idAndHash[0], (idAndHash.Length == 2 ? idAndHash[1] : String.Empty));
						}
					}
					else
					{
						m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Error, "Invalid sync state: " + token);
					}
				}
			}
		}

		protected bool CheckSizeLimit(long itemSize)
		{
			// The limit is in MiB; with a setting of 10, items of 10485760 bytes or more are
			// refused.
			if (itemSize >= MigratorSettings.Instance.MessageSizeLimit * 1024 * 1024)
			{
				m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Info,
					$"Message skipped. Its size {itemSize} is over the configured limit {MigratorSettings.Instance.MessageSizeLimit}MiB");
				return false;
			}

			return true;
		}

		private void InitFailedItemList()
		{
			var failedItemList = JournalOperator.Instance.GetFailedItemList(MasterObjectName, Id);

			// A null or empty journal result leaves m_failedItemList unchanged.
			if (failedItemList == null || failedItemList.Count == 0)
			{
				return;
			}
			m_failedItemList = new Dictionary<string, string>();

			// Orders keys by length and then ordinally, which for digit-only keys without leading
			// zeros matches numeric order, e.g. 9, 10, 100.
			foreach (var item in failedItemList.OrderBy(selector => selector.Key.Length).ThenBy(selector => selector.Key, StringComparer.Ordinal))
			{
				m_failedItemList.Add(item.Key, item.Value);
			}
		}

		private bool SkipItemSync()
		{
			// Reads FolderClass, so a failed detection throws here, before the support check in
			// SyncItems.
			if (FolderClass.Equals("IPF.Note.OutlookHomepage"))
			{
				m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Debug,
					"Skipping items synchronization for " + RawFolderClass);
				return true;
			}

			return false;
		}

	}
}
