/*
 * Talks to a Kerio Connect administration JSON-RPC endpoint: each call builds a request object,
 * serializes it with Newtonsoft.Json, posts it through a fresh HttpRequestResponseHandler carrying
 * the session token, and deserializes a typed response. Connect must run first to create the HTTP
 * client and log in, and Logout ends the session and discards the client. Most query methods go
 * through PerformApiCall, which logs in again once and repeats the call when the server reports
 * error code -32001, and otherwise falls back to a default value. GetNextUsers keeps a paging
 * offset in the instance between calls.
 */
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorJournal.Database;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.HTTP;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Security;

namespace Zaltavex.ExchangeMigratorLib.KerioConnect
{
    public class KerioApi
	{
		/// <summary>
		/// Created by Connect, replaced by every Reconnect and disposed and set to null by Logout.
		/// </summary>
		private HttpClient m_httpClient;

		/// <summary>
		/// Offset of the next page for GetNextUsers, shared across its calls and reset to 0 once an
		/// empty page comes back.
		/// </summary>
		private int m_usersFrom;

		private readonly Helper m_log = new Helper("KerioApi");

		/// <summary>
		/// Stays empty until a login succeeds, and is copied into each request handler.
		/// </summary>
		public string Token { get; private set; } = string.Empty;

		/// <summary>
		/// Set by RequestFailed: true only when the last error code was -32001, and cleared again
		/// when a login attempt fails.
		/// </summary>
		private bool m_canReconnect;

		/// <summary>
		/// Invoked on every login, so the credentials are fetched again each time Reconnect runs.
		/// </summary>
		private Func<KerioAPI.LoginParams> m_getLoginParams;

		public KerioApi(Func<KerioAPI.LoginParams> getLoginParams)
		{
			m_getLoginParams = getLoginParams;
		}

		public string DownloadPhotoBase64(string url)
		{
			// Unlike the JSON-RPC calls, this does not go through PerformApiCall, so an expired
			// session is not retried here. The handler's byte result is returned Base64-encoded.
			var httpHandler = new HttpRequestResponseHandler(m_httpClient) { Token = Token };
			var request = httpHandler.InitRequest("image/jpeg", null, null, url);

			var photo = httpHandler.ProcessRequestAndGetResponse(request, (content) => { return content.ReadAsByteArrayAsync(); });

			return System.Convert.ToBase64String(photo);
		}

		public bool Connect(string host, int port, bool useTls = true)
		{
			m_httpClient = new HttpClient() { BaseAddress = new Uri($"{(useTls ? "https" : "http")}://{host}:{port}/admin/api/jsonrpc/") };
			return Reconnect();
		}

		public void Logout()
		{
			// An empty token means no login ever succeeded, so there is no session to end.
			if (string.IsNullOrEmpty(Token))
			{
				m_log.WriteLog(LogLevel.ERROR, "Logout skipped. Login failed");
				return;
			}

			var logoutRq = new KerioAPI.Request(this) {
				Method = "Session.logout"
			};
			// The logout response is not inspected; the token and client are cleared whatever the
			// server answered.
			ProcessApiRequestAndGetResponse(
				JsonConvert.SerializeObject(logoutRq));

			Token = string.Empty;
			// After this, Connect has to be called again before any other request.
			m_httpClient.Dispose();
			m_httpClient = null;
		}

		public bool GetPublicFoldersPerDomain()
		{
			return PerformApiCall(
				apiCall: () =>
				{
					var getRq = new KerioAPI.Request(this)
					{
						Method = "Domains.getSettings"
					};

					string getRs = ProcessApiRequestAndGetResponse(
						JsonConvert.SerializeObject(getRq));

					return JsonConvert.DeserializeObject<KerioAPI.Response<KerioAPI.DomainsSettingsResult>>(getRs);
				},
				successResult: (domainsSettingsResponse) =>
				{
					// A failed call yields true through defaultResult below.
					return domainsSettingsResponse.Result.Setting.PublicFoldersPerDomain;
				},
				defaultResult: () => { return true; }
			);
		}

		public void GetDomains(out KerioAPI.GetResultsList<KerioAPI.DomainResult> domains)
		{
			// The out value is null when the call fails even after a reconnect.
			domains = PerformApiCall(
			apiCall: () =>
			{
				var requestDomains = new KerioAPI.RequestWithParams<KerioAPI.GetDomainsParams>(
					this,
					"Domains.get",
					new KerioAPI.GetDomainsParams());

				string getDomainsResponse = ProcessApiRequestAndGetResponse(
					JsonConvert.SerializeObject(requestDomains));

				return JsonConvert.DeserializeObject<KerioAPI.Response<KerioAPI.GetResultsList<KerioAPI.DomainResult>>>(getDomainsResponse);
				},
			successResult: (getDomainsResponse) =>
			{
				return getDomainsResponse.Result;
			},
			defaultResult: () => { return null; }
			);
		}

		public void GetNextUsers(string domainId, out KerioAPI.GetResultsList<KerioAPI.UserResult> userList)
		{
			userList = PerformApiCall(
				apiCall: () =>
				{
					var requestUsers = new KerioAPI.RequestWithParams<KerioAPI.GetItemsParams>(
					this,
					"Users.get",
					new KerioAPI.GetItemsParams(domainId, m_usersFrom, MigratorSettings.Instance.ItemQueueLength));
				
					return GetItems<KerioAPI.GetItemsParams, KerioAPI.GetResultsList<KerioAPI.UserResult>>(requestUsers);
				},
				successResult: (response) => 
				{
					// Example: offset 0 and a page of 50 give 50; a next page of 20 gives 70; an
					// empty page adds -70, resetting the offset to 0 so the following call starts
					// over from the first user.
					m_usersFrom += response.Result.ItemList.Count > 0 ? response.Result.ItemList.Count : -m_usersFrom;
					return response.Result; 
				},
				defaultResult: () => { return null; }
			);
		}

		public void QueryUsers(string domainId, string fieldName, List<string> fieldValueList, out KerioAPI.GetResultsList<KerioAPI.UserResult> userList)
		{
			userList = PerformApiCall(
				apiCall: () =>
				{
					var requestUsers = new KerioAPI.RequestWithParams<KerioAPI.GetItemsParams>(
						this, 
						"Users.get", 
						new KerioAPI.GetItemsParams(domainId, 0, -1));
					// Conditions are joined with "Or", so each listed value matches one user
					// independently.
					requestUsers.Params.Query.Combining = "Or"; 
					foreach (string fieldValue in fieldValueList)
					{
						requestUsers.Params.Query.Conditions.Add(new KerioAPI.QueryCondition { FieldName = fieldName, Value = fieldValue, Comparator = "Eq" });
					}

					return GetItems<KerioAPI.GetItemsParams, KerioAPI.GetResultsList<KerioAPI.UserResult>>(requestUsers);
				},
				successResult: (response) => { return response.Result; },
				defaultResult: () => { return null; }
			);
		}

		public void GetUsers(string domainId, List<SelectedItem> selectedItems, out KerioAPI.GetResultsList<KerioAPI.UserResult> userList)
		{
			userList = PerformApiCall(
				apiCall: () =>
				{
					var requestUsers = new KerioAPI.RequestWithParams<KerioAPI.GetItemsParams>(
						this,
						"Users.get",
						new KerioAPI.GetItemsParams(domainId, 0, -1));
					requestUsers.Params.Query.Combining = "Or";
					foreach (var item in selectedItems)
					{
						// Each selected item is matched either by its id or by its login name,
						// chosen per item.
						if (item.IsId())
						{
							requestUsers.Params.Query.Conditions.Add(new KerioAPI.QueryCondition { FieldName = "id", Value = item.Id, Comparator = "Eq" });
						}
						else
						{
							requestUsers.Params.Query.Conditions.Add(new KerioAPI.QueryCondition { FieldName = "loginName", Value = item.Login(), Comparator = "Eq" });
						}
					}

					return GetItems<KerioAPI.GetItemsParams, KerioAPI.GetResultsList<KerioAPI.UserResult>>(requestUsers);
				},
				successResult: (response) => { return response.Result; },
				defaultResult: () => { return null; }
			);
		}

		public void GetMailingLists(string domainId, List<SelectedItem> groupNameList, out KerioAPI.GetResultsList<KerioAPI.MailingListResult> resultList)
		{
			resultList = PerformApiCall(
				apiCall: () =>
				{
					KerioAPI.RequestWithParams<KerioAPI.GetItemsParams> requestMailingLists = new KerioAPI.RequestWithParams<KerioAPI.GetItemsParams>(
						this,
						"MailingLists.get",
						new KerioAPI.GetItemsParams(domainId, 0, -1));

					// A null list leaves the query without conditions; GetUsers has no such check
					// and iterates its list directly.
					if (groupNameList != null)
					{
						requestMailingLists.Params.Query.Combining = "Or";
						foreach (var item in groupNameList)
						{
							if (item.IsId())
							{
								requestMailingLists.Params.Query.Conditions.Add(new KerioAPI.QueryCondition { FieldName = "id", Value = item.Id, Comparator = "Eq" });
							}
							else
							{
								// Mailing lists are matched on "name", not "loginName" as users
								// are.
								requestMailingLists.Params.Query.Conditions.Add(new KerioAPI.QueryCondition { FieldName = "name", Value = item.Login(), Comparator = "Eq" });
							}
						}
					}

					return GetItems<KerioAPI.GetItemsParams, KerioAPI.GetResultsList<KerioAPI.MailingListResult>>(requestMailingLists);
				},
				successResult: (response) => { return response.Result; },
				defaultResult: () => { return null; }
			);
		}

		public void GetStaticRoutes(string domainId, out KerioAPI.GetResultsList<KerioAPI.StaticRouteResult> resultList)
		{
			// All three list methods below share the same domain-wide query through the private
			// GetItems helper.
			GetItems<KerioAPI.StaticRouteResult>(domainId, "Aliases.get", out resultList);
		}

		public void GetGroups(string domainId, out KerioAPI.GetResultsList<KerioAPI.GroupResult> resultList)
		{
			GetItems<KerioAPI.GroupResult>(domainId, "Groups.get", out resultList);
		}

		public void GetResources(string domainId, out KerioAPI.GetResultsList<KerioAPI.ResourceResult> resultList)
		{
			GetItems<KerioAPI.ResourceResult>(domainId, "Resources.get", out resultList);
		}

		public void GetMailingListUserList(string mlId, out KerioAPI.GetResultsList<KerioAPI.MailingListUserListResult> resultList)
		{
			resultList = PerformApiCall(
				apiCall: () =>
				{
					var request = new KerioAPI.RequestWithParams<KerioAPI.GetMailingListUsers>(
						this,
						"MailingLists.getMlUserList",
						new KerioAPI.GetMailingListUsers(mlId));

					return GetItems<KerioAPI.GetMailingListUsers, KerioAPI.GetResultsList<KerioAPI.MailingListUserListResult>>(request);
				},
				successResult: (response) => { return response.Result; },
				defaultResult: () => { return null; }
			);
		}

		public void GetCompanyContactList(string domainId, out List<KerioAPI.CompanyContactResult> companyContactList)
		{
			companyContactList = PerformApiCall(
				apiCall: () =>
				{
					var request = new KerioAPI.RequestWithParams<KerioAPI.GetItemsParams>(
					this,
					"CompanyContacts.getAvailable",
					new KerioAPI.GetItemsParams(domainId, 0, -1));

					return GetItems<KerioAPI.GetItemsParams, KerioAPI.CompanyContactListResult>(request);
				},
				successResult: (response) => { return response.Result.CompanyContactList; },
				defaultResult: () => { return null; }
			);
		}

		public void GetPersonalContact(string userId, out KerioAPI.ContactResult personalContact)
		{
			personalContact = PerformApiCall(
				apiCall: () =>
				{
					var request = new KerioAPI.RequestWithParams<KerioAPI.GetUserContactParams>(
					this,
					"Users.getPersonalContact",
					new KerioAPI.GetUserContactParams(userId));

					return GetItems<KerioAPI.GetUserContactParams, KerioAPI.GetContactResult>(request);
				},
				successResult: (response) =>
				{
					// Only exactly one contact counts as found; zero or several give null, the
					// same value as a failed call.
					if (response.Result != null &&
					response.Result.Contacts != null &&
					response.Result.Contacts.Count == 1)
					{
						return response.Result.Contacts[0];
					}
					else
					{
						return null; //not exist
					}
				},
				defaultResult: () => { return null; }
			);
		}

		/// <summary>
		/// Queries a whole domain with fixed paging arguments for any method whose result is a
		/// plain list.
		/// </summary>
		private void GetItems<ResultType>(string domainId, string methodName, out KerioAPI.GetResultsList<ResultType> resultList)
		{
			resultList = PerformApiCall(
				apiCall: () =>
				{
					var request = new KerioAPI.RequestWithParams<KerioAPI.GetItemsParams>(
						this,
						methodName,
						new KerioAPI.GetItemsParams(domainId, 0, -1));

					return GetItems<KerioAPI.GetItemsParams, KerioAPI.GetResultsList<ResultType>>(request);
				},
				successResult: (response) => { return response.Result; },
				defaultResult: () => { return null; }
			);
		}

		/// <summary>
		/// Server errors arrive inside Response.Error rather than as exceptions from this method,
		/// so callers rely on PerformApiCall to inspect them.
		/// </summary>
		private KerioAPI.Response<ResultType> GetItems<ParamsType, ResultType>(KerioAPI.RequestWithParams<ParamsType> getRequest)
		{
			var jsonGetRq = JsonConvert.SerializeObject(getRequest);
			var jsonGetRs = ProcessApiRequestAndGetResponse(jsonGetRq);

			return JsonConvert.DeserializeObject<KerioAPI.Response<ResultType>>(jsonGetRs);
		}

		private string ProcessApiRequestAndGetResponse(string jsonRequest)
		{
			// A new handler per request picks up the current client and Token, which both change
			// after Reconnect.
			var httpHandler = new HttpRequestResponseHandler(m_httpClient) { Token = Token };
			// An empty URL sends the request to the client's base address.
			var request = httpHandler.InitRequest("application/json-rpc", jsonRequest, "application/json-rpc", "");

			return httpHandler.ProcessRequestAndGetResponse(request, (content) => { return content.ReadAsStringAsync(); });
		}

		private bool RequestFailed<ResultType>(KerioAPI.Response<ResultType> response)
		{
			// An error object with code 0 still counts as success.
			var requestFailed = 
				response.Error != null && response.Error.Code != 0;

			if (requestFailed)
			{
				m_log.WriteLog(LogLevel.ERROR, $"Kerio API call failed: ({response.Error.Code}) {response.Error.Message}");
				// Any other error code clears the flag, so only -32001 can lead to a reconnect.
				m_canReconnect = response.Error.Code == -32001;
			}

			return requestFailed;
		}

		/// <summary>
		/// Trace: the first failure with m_canReconnect true calls Reconnect; if that succeeds,
		/// retry is true and the call repeats; a second failure hits the retry check and returns
		/// the default. A failed Reconnect or a non-reconnectable error leaves retry false, ending
		/// the loop with the default.
		/// </summary>
		private ResultType PerformApiCall<ApiResultType, ResultType>(
			Func<KerioAPI.Response<ApiResultType>> apiCall,
			Func<KerioAPI.Response<ApiResultType>, ResultType> successResult,
			Func<ResultType> defaultResult)
		{
			var retry = false;
			do
			{
				var response = apiCall.Invoke();
				if (!RequestFailed(response))
				{
					return successResult.Invoke(response);
				}

				if (retry)
				{
					// Prevent request cycle
					return defaultResult.Invoke();
				}

				if (m_canReconnect)
				{
					retry = Reconnect();
				}
			} while (retry);

			return defaultResult.Invoke();
		}

		/// <summary>
		/// The old client is replaced before logging in, keeping its BaseAddress. The login call is
		/// made directly rather than through PerformApiCall, so a failing login cannot trigger
		/// another reconnect.
		/// </summary>
		private bool Reconnect()
		{
			var oldHttpClient = m_httpClient;
			m_httpClient = new HttpClient() { BaseAddress = oldHttpClient.BaseAddress };
			oldHttpClient.Dispose();

			var request = new KerioAPI.RequestWithParams<KerioAPI.LoginParams>(
				this,
				"Session.login",
				m_getLoginParams.Invoke());

			string responseJsonString = ProcessApiRequestAndGetResponse(
				JsonConvert.SerializeObject(request));
			var response = JsonConvert.DeserializeObject<KerioAPI.Response<KerioAPI.LoginResult>>(responseJsonString);

			if (RequestFailed(response))
			{
				// RequestFailed may have set the flag from the login's own error code; clearing it
				// stops further reconnect attempts after a failed login.
				m_canReconnect = false;
				return false;
			}

			// Later requests use this token because each builds its handler from the current
			// Token.
			Token = response.Result.Token;

			return true;
		}
	}
}
