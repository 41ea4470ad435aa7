/*
 * Migrates one mailing list into a per-user directory on the target server. CreateItem must run
 * first, because it builds the MailingList object in m_group that the other methods use.
 * StartExploration checks the journal and sets m_isMigrated. If the list is not recorded yet, it
 * explores and migrates the group. StartMigration then saves the group under m_path. On success it
 * records the address in the journal; on failure it writes a message to the assigned statistics.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorDefs.Context;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Statistics;

namespace Zaltavex.ExchangeMigratorLib.MigrationCore.Migrators
{
	public class MailingListMigration : IMigrator
	{
		#region Private fields
		private ExchangeService m_exchangeService;
		private MasterObjects.MailingList m_group;
		private IGuiReporter m_reporter;

		private string m_path;

		private bool m_isMigrated;
		#endregion

		#region  Protected fields
		protected MigratedMailingList m_migratedMailingList;
		#endregion

		#region Properties

		public ExchangeService ExchangeService
		{
			get { return m_exchangeService; }
		}
        #endregion

        #region Constructors

        public MailingListMigration(ExchangeService exchangeService, MigratedMailingList migratedMailingList, IGuiReporter reporter)
		{
			m_reporter = reporter;
			m_migratedMailingList = migratedMailingList;
			m_exchangeService = exchangeService;

			m_path = string.Format("{0}\\{1}\\{2}",
				MigratorSettings.Instance.ZaltavexServerLocation, m_migratedMailingList.SourceDomain, m_migratedMailingList.SourceUsername);
		}

		#endregion

		#region Public functions

		public void StartExploration()
		{
			// The assignment inside the condition stores the journal result in m_isMigrated.
			// m_group is null unless CreateItem has already run.
			if (!(m_isMigrated = JournalOperator.Instance.MailingListExists(m_migratedMailingList.SourceAddress)))
			{
				m_group.Explore();
				m_group.Migrate();
			}
		}

		public void StartMigration()
		{
			// This depends on StartExploration having set m_isMigrated. If it never ran, the field
			// is still false and the save is attempted anyway.
			if (!m_isMigrated)
			{
				// A new context is built from current settings on every call. It holds the login
				// credentials plus the mail path, the retrieved-mail path and the Exchange
				// version.
				if (m_group.SaveItem(m_path, new MigrationContext(MigratorSettings.Instance.GetZaltaVexLoginCredentials(), new GroupwareContext(MigratorSettings.Instance.ZaltavexServerMailPath,MigratorSettings.Instance.ZaltavexServerRetrievedMailPath, MigratorSettings.Instance.ExchangeServerVersion))))
				{
					// The address goes into the journal only after a successful save.
					JournalOperator.Instance.AddMailingList(m_migratedMailingList.SourceAddress);
				}
				else
				{
					ReportStatistics("Failed to save mailing list " + m_migratedMailingList.SourceAddress);
				}

			}
		}

		public object CreateItem()
		{
			// Stores the new object in m_group and returns the same object.
			return m_group = new MasterObjects.MailingList(m_migratedMailingList);
		}

		/// <summary>
		///  Stop migration process
		/// </summary>
		public void Abort()
		{

		}

		#endregion


		/// <summary>
		/// If no Statistics object has been assigned, the message is dropped without error.
		/// </summary>
		protected void ReportStatistics(string message)
		{
			if (Statistics != null)
				Statistics.WriteLog(message);
		}

		#region IMigratable members

		public void EnqueueFoundItem(IMigratable folder)
		{ 
			//NOTHING TO DO HERE
			//not applicable to mailing list
		}

		#endregion

		#region IMigrator members

		private string ownerJobName;
		public string OwnerJobName
		{
			get { return ownerJobName; }
			set { ownerJobName = value; }
		}

		private UserStatistics statistics;
		public UserStatistics Statistics
		{
			get
			{
				return statistics;
			}
			set
			{
				statistics = value;
			}
		}

		#endregion
	}
}
