using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers.Base;
using Zaltavex.ZaltavexUtils.Log;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using static Zaltavex.ExchangeMigratorDefs.Items.Stats.Statistics;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects.Base
{
	/// <summary>
	/// Abstraktní třída pro Položky
	/// </summary>
	public abstract class IpmItemBase
	{
		/// <summary>
		/// Příznak, zda zdrojový mail objekt může být označen jako migrovaný
		/// </summary>
		protected bool m_canBeDeleted = false;

		/// <summary>
		/// Přípona souboru
		/// </summary>
		protected string m_extension;

		/// <summary>
		/// Instance Wrapperu pro položku
		/// </summary>
		protected ItemWrapper m_itemWrapper;

		/// <summary>
		/// Spoločný log pro daný typ objektu
		/// </summary>
		protected Logger.Helper m_log;

		/// <summary>
		/// Identifikátor položky z ZaltaVexu
		/// </summary>
		protected string m_oid;

		/// <summary>
		/// Source item
		/// </summary>
		protected IItem m_item;

		/// <summary>
		/// Source folder
		/// </summary>
		private readonly IpfStoreableFolderBase m_parentFolder;

		/// <summary>
		/// Migration context
		/// </summary>
		private MigrationContext m_migrationContext = null;

		/// <summary>
		/// Parses the item class into its first class and the remaining subclass
		/// </summary>
		private static Regex m_ipmClassRegex = new Regex("^(?<CLASS>[a-zA-Z0-9]+)[.]{0,1}(?<SUBCLASS>.*?)$");

		/// <summary>
		/// True if a socket or timeout error occured
		/// </summary>
		public bool SocketError { get; set; } = false;

		/// <summary>
		/// Objekt statistiky migrace
		/// </summary>
		public Statistics.MasterObjectStats MasterObjectStatistics { get; set; }

		/// <summary>
		/// Identifikátor objektu v ZaltaVexu
		/// </summary>
		public string Oid { get { return m_oid; } }

		/// <summary>
		/// True if a Timeout error occured
		/// </summary>
		public bool TimeoutError { get; set; } = false;

		/// <summary>
		/// Konstruktor
		/// </summary>
		public IpmItemBase(IpfStoreableFolderBase parentFolder, IItem item, string oid, string logName)
		{
			// Only stores the arguments. The wrapper is created later by Load and the migration
			// context is set by SaveItem, so members that need them must run after those calls.
			m_parentFolder = parentFolder;
			m_item = item;
			m_log = new Logger.Helper(logName);
			m_oid = oid;
		}

		/// <summary>
		/// Saves the item to the target system
		/// </summary>
		/// <param name="context">Migration context</param>
		public abstract bool SaveItem(MigrationContext context);

		/// <summary>
		/// Creates the item wrapper and optionally loads it
		/// </summary>
		/// <param name="load">True to load the wrapper</param>
		public abstract void Load(bool load = true);

		/// <summary>
		/// Returns a unique Id, used e.g. for tracking the status by item in the export log.
		/// For Exchange it has format "<MigratorSourceFid>,<CurrentItemId>".
		/// The comma character must not be used inside the string, otherwise the
		/// parsing logic from Statistics class would fail.
		/// </summary>
		public virtual string UniqueId
		{
			// A null source id gives an empty string.
			get { return (m_item.Id ?? string.Empty); }
		}

		/// <summary>
		/// Nadřízená složka
		/// </summary>
		public virtual IpfStoreableFolderBase ParentFolder
		{
			get { return m_parentFolder; }
		}

		/// <summary>
		/// Checks whether the exception or any of its inner exceptions is a socket exception
		/// and sets the SocketError flag accordingly
		/// </summary>
		/// <param name="ex">Exception to check</param>
		/// <returns>True if a socket exception was found</returns>
		public bool CheckSocketException(Exception ex)
		{
			// Walks the inner-exception chain, e.g. a wrapper exception around a SocketException
			// returns true. Reaching the end without one resets SocketError to false, overwriting
			// an earlier true.
			if (ex is SocketException)
			{
				SocketError = true;
				return true;
			}

			if (ex.InnerException == null)
			{
				SocketError = false;
				return false;
			}

			return CheckSocketException(ex.InnerException);
		}

		/// <summary>
		/// Builds a file name from the date and the file extension
		/// </summary>
		/// <param name="date"></param>
		/// <returns></returns>
		public virtual string GetFileName(DateTime date)
		{
			// Eighteen digits down to ten-thousandths of a second, then the extension. Items
			// sharing a timestamp at that resolution get the same name.
			return string.Format("{0:yyyyMMddHHmmssffff}.{1}", date, m_extension);
		}

		/// <summary>
		/// Nastavi contextu pro prihlaseni a migraci
		/// </summary>
		/// <param name="context">Migration context</param>
		public void SetMigrationContext(MigrationContext context)
		{
			// DeleteItem and DoGetVersit later take their credentials from this context.
			m_migrationContext = context;
		}

		/// <summary>
		/// Returns the properties needed to load the item wrapper later.
		/// This works in conjunction with the <IpmItemBase.Create()> method.
		/// If you need to change or add a class, these methods need to be updated accordingly.
		/// </summary>
		/// <param name="item">The EWS item.</param>
		public static PropertySet GetPropertySet(Item item)
		{
			// A null item gets the first-class set instead of an exception. Create has no such
			// guard.
			if (item == null)
			{
				Logger.Instance.WriteLog(LogLevel.ERROR, "null item in GetPropertySet()");
				return BasePropertySet.FirstClassProperties;
			}

			// ItemClass must not be null, because Regex.Match throws ArgumentNullException on
			// null.
			string itemClass = item.ItemClass;
			string ipmClass = GetClass(itemClass);

			// Non-IPM classes such as "REPORT.IPM.Note" load as plain items, matching Create,
			// which makes them email messages.
			if (!ipmClass.Equals("IPM"))
			{
				return ItemWrapper.GetPropertySet();
			}

			{
				// For example, "IPM.Contact.Custom" becomes "Contact.Custom", whose first class is
				// "Contact". A bare "IPM" leaves an empty class and falls to the default.
				ipmClass = GetClass(RemoveFirstClass(itemClass));

				switch (ipmClass)
				{
					case "DistList":
						return ContactGroupWrapper.GetPropertySet();

					case "Post":
						// Create returns null for "Post", so only first-class properties are
						// fetched.
						return BasePropertySet.FirstClassProperties;

					case "Task":
						return TaskWrapper.GetPropertySet();

					case "Outlook":
						// Third segment, e.g. "IPM.Outlook.Recall" gives "Recall".
						switch (GetClass(RemoveFirstClass(RemoveFirstClass(itemClass))))
						{
							case "Recall":
								return ItemWrapper.GetPropertySet();

							case "HomePage":
							default:
								return BasePropertySet.FirstClassProperties;
						}

					case "Contact":
						return ContactWrapper.GetPropertySet();

					case "Appointment":
					case "StickyNote":
					default:
						return ItemWrapper.GetPropertySet();
				}
			}
		}

		/// <summary>
		/// Factory pro vytvoření ZaltaVex objektu z předaného Exchange objektu
		/// </summary>
		/// <param name="item">Položka</param>
		/// <param name="parentFolder">Nadřízený folder</param>
		/// <param name="oid">Identifikátor předka</param>
		/// <returns>nová instance IpmItemBase</returns>
		/// <param name="statistics">Migration satatistics for this item</param>
		public static IpmItemBase Create(IItem item, Statistics.MasterObjectStats statistics, IpfStoreableFolderBase parentFolder = null, string oid = "")
		{
			// Both item and its ItemClass must not be null, because they are dereferenced without
			// a check.
			string itemClass = item.ItemClass;
			string ipmClass = GetClass(itemClass);

			if (!ipmClass.Equals("IPM"))
			{
				return new IpmEmailMessage(parentFolder, item, oid, "IpmEmailMessage") { MasterObjectStatistics = statistics };
			}

			{
				ipmClass = GetClass(RemoveFirstClass(itemClass));

				switch (ipmClass)
				{
					case "Activity":
						return new IpmJournalEntry(parentFolder, item, oid) { MasterObjectStatistics = statistics };

					case "Appointment":
						return new IpmAppointment(parentFolder, item, oid) { MasterObjectStatistics = statistics };

					case "Contact":
						return new IpmContact(parentFolder, item, oid) { MasterObjectStatistics = statistics };

					case "DistList":
						return new IpmDistributionList(parentFolder, item, oid) { MasterObjectStatistics = statistics };

					case "Task":
						return new IpmTask(parentFolder, item, oid) { MasterObjectStatistics = statistics };

					// Callers must handle null, which is returned here and for unrecognised
					// "IPM.Outlook" subclasses.
					case "Post":
						// Known feature: won't migrate folder Public folders -> All Public Folders -> topic
						// In this folder are root messages, not posts
						return null;

					case "StickyNote":
						return new IpmStickyNote(parentFolder, item, oid) { MasterObjectStatistics = statistics };

					case "Outlook":
						switch (GetClass(RemoveFirstClass(RemoveFirstClass(itemClass))))
						{
							case "HomePage":
								// known feature: won't migrate folder RSS Feeds -> Microsoft Outlook newsfeeds
								return new IpmRssArticle(parentFolder, item, oid) { MasterObjectStatistics = statistics };

							case "Recall":
								return new IpmEmailMessage(parentFolder, item, oid, "IpmOutlookRecall") { MasterObjectStatistics = statistics };

							default:
								return null;
						}

					case "Document":
						return new IpmDocument(parentFolder, item, oid) { MasterObjectStatistics = statistics };

					case "Recall":
						return new IpmEmailMessage(parentFolder, item, oid, "IpmRecallReport") { MasterObjectStatistics = statistics };

					case "Schedule":
					case "TaskRequest":
					case "Remote":
					case "Report":
					case "Resend":
						// The log name becomes e.g. "IpmReport".
						return new IpmEmailMessage(parentFolder, item, oid, "Ipm" + ipmClass) { MasterObjectStatistics = statistics };

					default:
						// Unknown IPM subclasses, including "Note", are migrated as email
						// messages.
						return new IpmEmailMessage(parentFolder, item, oid, "IpmEmailMessage") { MasterObjectStatistics = statistics };
				}
			}
		}

		/// <summary>
		/// Logs that the item cannot be saved to its parent folder; the item is ignored
		/// </summary>
		/// <param name="fileName">Nazev souboru</param>
		public bool AlternativeSave(string fileName)
		{
			// The wrapper must already be loaded, since its type is written to the log.
			m_log.WriteLog(LogLevel.ERROR,
				"Incorrect folder: cannot save item of type " + m_itemWrapper.GetType().Name + " to folder of type " + ParentFolder?.GetType().Name +
				". Item will be ignored and permanently lost for migration");
			// Returns true although nothing is saved. The item still cannot be deleted because
			// m_canBeDeleted stays false.
			return true;
		}

		/// <summary>
		/// Deletes the migrated item from the target system
		/// </summary>
		public virtual bool DeleteItem()
		{
			// Only a successful save sets this flag, and that save also set the migration context
			// used below.
			if (!m_canBeDeleted)
			{
				return false;
			}

			using (var groupware = new ZaltaVexGroupware(m_migrationContext.Credentials))
			{
				if (!groupware.LoginAsSuperuser(ParentFolder.MasterObject.TargetAddress))
				{
					Statistics.SetItemStatus(MasterObjectStatistics, ParentFolder.Fid, m_item.Id, StatusType.FAIL, "LoginUser() API call failed");
					return false;
				}

				// Same group selector as DoGetVersit.
				var gid = groupware.OpenGroup("*");

				try
				{
					// An empty or null reply from the target means the delete failed.
					var result = !string.IsNullOrEmpty(groupware.DeleteItem(gid, m_oid));
					if (!result)
					{
						Statistics.SetItemStatus(MasterObjectStatistics, ParentFolder.Fid, m_item.Id, StatusType.FAIL, "DeleteItem() API call failed");
					}
					return result;
				}
				finally
				{
					// Logout runs even when DeleteItem throws; the using block then disposes the
					// groupware object.
					groupware.LogoutUser();
				}
			}
		}

		/// <summary>
		/// Vrátí vCard/vCalendar reprezentaci
		/// </summary>
		/// <returns>Reprezentace</returns>
		public virtual string GetVersit()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Dokončí aktuálního kontakt - begin/commit send
		/// </summary>
		/// <returns></returns>
		public virtual bool FlushItem()
		{
			return true;
		}

		/// <summary>
		/// Načte tělo obsahu
		/// </summary>
		public string Base64Body
		{
			get
			{
				if (m_itemWrapper == null)
				{
					// Load must run before this property is read.
					throw new InvalidOperationException("ItemWrapper is not loaded");
				}

				var body = m_itemWrapper.GetItemBody();
				// The body is sent as UTF-8 in base64, e.g. "é" becomes bytes C3 A9 and then
				// "w6k=".
				var byteArray = Encoding.UTF8.GetBytes(body);
				return Convert.ToBase64String(byteArray);
			}
		}

		/// <summary>
		/// Creates the item wrapper for the source item and optionally loads it
		/// </summary>
		/// <typeparam name="WrapType"></typeparam>
		/// <typeparam name="WrapperType"></typeparam>
		/// <param name="load"></param>
		/// <param name="wrapperConstructor"></param>
		protected void DoLoad<WrapType, WrapperType>(bool load, Func<WrapType, WrapperType> wrapperConstructor)
			where WrapType : IItem
			where WrapperType : ItemWrapper
		{
			// On a type mismatch only an error is logged and the wrapper keeps its previous value.
			// DoSaveItem later rejects a null or wrong wrapper.
			if (this.m_item is WrapType castedItem)
			{
				this.m_itemWrapper = wrapperConstructor(castedItem);
				if (load)
				{
					this.m_itemWrapper.Load();
				}
			}
			else
			{
				m_log.WriteLog(LogLevel.ERROR, "Invalid wrapper type for item. Wraper type: " + typeof(WrapType).Name + ", item type: " + m_item.GetType().Name);
			}
		}

		/// <summary>
		/// Reads the versit representation of the saved item from the target system
		/// </summary>
		/// <param name="versitGetter"></param>
		/// <returns></returns>
		protected string DoGetVersit(Func<ZaltaVexGroupware, string, string, string> versitGetter)
		{
			// Only items saved in this run are read back. Otherwise the result is an empty string,
			// not null.
			if (!m_canBeDeleted)
			{
				{
					m_log.WriteLog(LogLevel.ERROR, "versit=null, because item cannot be deleted");
					return string.Empty;
				}
			}
			if (this.ParentFolder is null)
			{
				m_log.WriteLog(LogLevel.ERROR, "versit=null, because parent folder is null");
				return string.Empty;
			}

			string versit = string.Empty;

			using (var groupware = new ZaltaVexGroupware(m_migrationContext.Credentials))
			{
				// A failed login also yields an empty string, with no log entry.
				if (groupware.LoginAsSuperuser(ParentFolder.MasterObject.TargetAddress))
				{
					var gid = groupware.OpenGroup("*");
					versit = versitGetter(groupware, gid, m_oid);
					groupware.LogoutUser();
				}
			}

			return versit;
		}

		private static string GetClass(string itemClass)
		{
			return GetMatch(itemClass, "CLASS");
		}

		private static string RemoveFirstClass(string itemClass)
		{
			return GetMatch(itemClass, "SUBCLASS");
		}

		private static string GetMatch(string itemClass, string matchName)
		{
			// For example, "IPM.Note.SMIME" gives CLASS "IPM" and SUBCLASS "Note.SMIME". A value
			// that is empty or starts with a non-alphanumeric character fails to match and gives
			// an empty string.
			var match = m_ipmClassRegex.Match(itemClass);

			if (!match.Success)
			{
				return string.Empty;
			}

			return match.Groups[matchName].Value;
		}
	}
}
