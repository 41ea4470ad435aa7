/*
 * Creates EWS ExchangeService instances for either an on-premises Exchange server or Office 365
 * and retries calls that the server rejects as busy. For Office 365, the first GetService call
 * creates a shared OAuth provider and credentials and starts a timer. Every service created
 * afterwards is tracked by a weak reference, so the timer can swap renewed credentials into live
 * services without keeping discarded ones alive. A single lock guards the provider, credentials
 * and service list, because the timer fires on a separate thread. BackoffCall adds growing waits
 * between retries, but only when the migration source is Office 365.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Xml;

using Microsoft.Exchange.WebServices.Data;

using Zaltavex.ZaltavexUtils.Log;
using Zaltavex.ExchangeMigratorJournal.Settings;

namespace Zaltavex.ExchangeMigratorLib.Services
{
	public class ExchangeConnector
	{
		private static Logger.Helper m_log = new Logger.Helper("ExchangeConnector");

		// Office365 authentication handling
		private static readonly object m_authProviderMutex = new object();
		private static GraphService.AuthenticationProvider m_authProvider = null;
		private static OAuthCredentials m_oauthCredentials = null;
		private static readonly TimeSpan m_authSafeRenewSpan = new TimeSpan(0, 4, 0);
		/// <summary>
		/// Weak references let services that callers have dropped be collected; the timer prunes
		/// the dead entries.
		/// </summary>
		private static readonly List<WeakReference<ExchangeService>> m_authExchangeServices = new List<WeakReference<ExchangeService>>();

		// EWS connection constants value
		// Refresh timer
		private static readonly Timer m_authTimer = new Timer(3 * 60 * 1000) { AutoReset = true };
		
		// EWS connection time out
		private static readonly int m_EWSTimeout = 10 * 60 * 1000;
		
		// Backoff defines
		private static readonly int m_backoffMaxRetry = 5;		// Number of tries before throw exceptions
		private static readonly int m_backoffRetryStepWait = 30000;	// Times to wait calculated as (retry_number * m_backoffRetryStepWait)

		/// <summary>
		/// Selects Office 365 or on-premises credentials from MigratorSettings.
		/// </summary>
		public static ExchangeService GetService()
		{
			MigratorSettings settings = MigratorSettings.Instance;
			if (settings.MigrationSource == ExchangeMigratorDefs.Enums.MigrationSourceType.Office365)
			{
				return GetOffice365Service();
			}
			else
			{
				return GetService(settings.ExchangeServerVersion,
						settings.ExchangeServerUrl,
						settings.ExchangeServerAdminUsername,
						settings.ExchangeServerAdminPassword);
			}
		}

		/// <summary>
		/// Only the first call creates the provider, fetches the first token and starts the renewal
		/// timer; later calls reuse the shared credentials, and each returned service is registered
		/// for renewal.
		/// </summary>
		private static ExchangeService GetOffice365Service()
		{
			ExchangeService ewsService = null;

			lock (m_authProviderMutex)
			{
				if (m_authProvider == null)
				{
					MigratorSettings settings = MigratorSettings.Instance;
					m_authProvider = GraphService.AuthenticationProvider.newEwsProvider(
							settings.Office365ClientId,
							settings.Office365ClientSecret,
							settings.Office365Tenant);

					m_oauthCredentials = new OAuthCredentials(m_authProvider.GetAccessToken(m_authSafeRenewSpan, false));

					//Start timer for authentication renewal
					m_authTimer.Elapsed += UpdateAuthExchangeServices;
					m_authTimer.Start();
				}

				ewsService = new ExchangeService(TimeZoneInfo.Utc)
				{
					Url = new Uri(MigratorSettings.Instance.Office365EwsUrl),
					Credentials = m_oauthCredentials,
					TraceListener = ExchangeMigratorLib.ExchangeAccess.ExTraceListener.Instance,
					TraceFlags = TraceFlags.EwsRequest | TraceFlags.EwsResponse,
					TraceEnabled = true,
					Timeout = m_EWSTimeout
				};

				m_authExchangeServices.Add(new WeakReference<ExchangeService>(ewsService));
			}

			return ewsService;
		}

		/// <summary>
		/// Builds a service that authenticates with a user name and password; unlike the Office 365
		/// path, this sets the EWS version explicitly.
		/// </summary>
		public static ExchangeService GetService(ExchangeVersion version, string url, string user, string password)
		{
			return new ExchangeService(version, TimeZoneInfo.Utc)
			{
				Url = new Uri(url),
				Credentials = new WebCredentials(user, password),
				TraceListener = ExchangeMigratorLib.ExchangeAccess.ExTraceListener.Instance,
				TraceFlags = TraceFlags.EwsRequest | TraceFlags.EwsResponse,
				TraceEnabled = true,
				Timeout = m_EWSTimeout
			};
		}

		/// <summary>
		///  Call an action with compliance to Office365 Exchange behaviour documentation
		/// </summary>
		public static void BackoffCall(Action metodToCall, bool handleXml = false)
		{
			int tryNumber = 0;
			while(true)
			{
				try
				{
					metodToCall();
					break;
				}
				catch (XmlException) when (handleXml)
				{
					if (!TryRepeat(ref tryNumber))
					{
						throw;
					}
				}
				catch (ServiceResponseException e)
				{
					if (e.ErrorCode != ServiceError.ErrorServerBusy ||
						!TryRepeat(ref tryNumber))
					{
						throw;
					}
				}
			}
		}

		/// <summary>
		///  Call an function with return value with compliance to Office365 Exchange behaviour documentation
		/// </summary>
		public static T BackoffCall<T>(Func<T> metodToCall, bool handleXml = false)
		{
			var result = default(T);
			// The closure captures the return value; if every attempt fails, the exception
			// propagates and the default value is never returned.
			BackoffCall(() => { result = metodToCall(); }, handleXml);
			return result;
		}

		/// <summary>
		/// Renews the token only when the provider reports that it expires within the safe span. It
		/// then gives the new credentials to every service still alive and drops references to
		/// collected services.
		/// </summary>
		private static void UpdateAuthExchangeServices(object source, ElapsedEventArgs e)
		{
			lock (m_authProviderMutex)
			{
				m_log.WriteLog(LogLevel.NORMAL, string.Format("Checking OAuth token for office365 EWS for {0} clients with token expiration={1}.",
						m_authExchangeServices.Count, m_authProvider.ExpiresOn()));

				// Update credentials according to office365 specifications
				bool tokenSoonExpired = m_authProvider.TokenExpired(m_authSafeRenewSpan);
				if (tokenSoonExpired)
				{
					m_oauthCredentials = new OAuthCredentials(m_authProvider.GetAccessToken(m_authSafeRenewSpan, true));
				}

				m_authExchangeServices.RemoveAll((serviceReference) =>
				{
					ExchangeService service;
					if (serviceReference.TryGetTarget(out service))
					{
						if (tokenSoonExpired)
						{
							service.Credentials = m_oauthCredentials;
							m_log.WriteLog(LogLevel.NORMAL, "OAuth token for office365 EWS renewed.");
						}

						return false;
					}
					else
					{
						m_log.WriteLog(LogLevel.NORMAL, "Office365 EWS service removed from list.");
						return true;
					}
				});
			}
		}

		/// <summary>
		///  Try repeat office365 call.
		/// </summary>
		/// <param name="tryNumber">Number of returns</param>
		/// <returns>True if repeat is necessary</returns>
		private static bool TryRepeat(ref int tryNumber)
		{
			// Sources other than Office 365 are never retried, so the first failure is rethrown.
			if (MigratorSettings.Instance.MigrationSource != ExchangeMigratorDefs.Enums.MigrationSourceType.Office365)
			{
				return false;
			}

			// With a maximum of 5, the waits are 30, 60, 90 and 120 seconds after failures 1 to 4,
			// and the fifth failure returns false; that gives at most five calls and 300 seconds
			// of waiting.
			tryNumber++;
			if (tryNumber >= m_backoffMaxRetry)
			{
				m_log.WriteLog(LogLevel.DEV, string.Format(
						"Internal server occured, but number of tries ecxeeded allowed maximum {0}", m_backoffMaxRetry));
				return false;
			}

			m_log.WriteLog(LogLevel.DEV, string.Format(
					"Internal server occured trying to wait for {0}s", tryNumber * m_backoffRetryStepWait / 1000));
			System.Threading.Thread.Sleep(tryNumber * m_backoffRetryStepWait);
			return true;
		}
	}
}
