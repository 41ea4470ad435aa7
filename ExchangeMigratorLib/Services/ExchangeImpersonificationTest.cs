/*
 * Checks whether the given credentials can impersonate a mailbox by running one small EWS folder
 * search as that mailbox. ImpersonificationEmail has to be set before the operation runs, and
 * Success and Error are read once it has finished.
 */
using System;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.Services
{
	public class ExchangeImpersonificationTest : ExchangeMigratorDefs.Utils.AsyncOperationBase
	{
		public string ImpersonificationEmail { get; set; }
		private readonly string m_exchangeLocation;
		private readonly ExchangeVersion m_exchangeVersion;
		private readonly ConnectingIdType m_impersonateAs;
		private readonly bool m_alwaysTrust;
		private readonly string m_username;
		private readonly string m_password;
		public string Error { get; private set; }
		public bool Success { get; private set; }

		public ExchangeImpersonificationTest(string exchangeLocation, ExchangeVersion exchangeVersion, ConnectingIdType impersonateAs, bool alwaysTrust, string username, string password)
		{
			m_exchangeLocation = exchangeLocation;
			m_exchangeVersion = exchangeVersion;
			m_impersonateAs = impersonateAs;
			m_alwaysTrust = alwaysTrust;
			m_username = username;
			m_password = password;
		}

		/// <summary>
		/// The folder search forces a real request, so authentication and impersonation errors show
		/// up here; any failure sets Success to false and stores a message in Error.
		/// </summary>
		protected override void DoOperation()
		{
			try
			{
				ExchangeService service = ExchangeConnector.GetService(m_exchangeVersion, m_exchangeLocation, m_username, m_password);
				service.ImpersonatedUserId = new ImpersonatedUserId(m_impersonateAs, ImpersonificationEmail);
				// The I/O timeout from settings replaces the default timeout set by GetService.
				service.Timeout = Zaltavex.ExchangeMigratorJournal.Settings.MigratorSettings.Instance.IoTimeout;
				service.FindFolders(WellKnownFolderName.Inbox, new FolderView(1));
				Success = true;
			}
			catch(ServiceRequestException e)
			{
				// The inner exception's message is preferred when one exists, because it holds the
				// underlying cause of the request failure.
				Error = e.InnerException != null ? e.InnerException.Message : e.Message;
				Success = false;
			}
			catch (Exception e)
			{
				Error = e.Message;
				Success = false;
			}
		}
	}

}
