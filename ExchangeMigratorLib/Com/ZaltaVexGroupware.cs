using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zaltavex.ExchangeMigratorLib.Groupware;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ZaltavexUtils.Log;
using System.Text.RegularExpressions;

namespace Zaltavex.ExchangeMigratorLib.Com
{
    /// <summary>
    /// Wraps the groupware COM object; every call goes through its "FunctionCall" method with a
    /// function name and its arguments. LoginUser or LoginAsSuperuser must succeed before calls
    /// that pass the session id, and disposal logs out only while that login stands.
    /// </summary>
    public class ZaltaVexGroupware : ZaltaVexCom, IDisposable
    {
        /// <summary>
        /// Captures the first and sixth '&amp;'-separated fields of a folder row. Both must be
        /// non-empty and the sixth must be followed by '&amp;', so a row needs at least six
        /// separators: "Inbox&amp;a&amp;b&amp;c&amp;d&amp;T&amp;x" gives group 1 "Inbox" and group
        /// 2 "T".
        /// </summary>
        private static Regex m_folderListParse = new Regex(@"^([^&]+)&[^&]*&[^&]*&[^&]*&[^&]*&([^&]+)&");
        private bool m_connected;
        private bool m_isDisposed;
        private ZaltavexUtils.Log.Logger.Helper m_log;

        public ZaltaVexGroupware(LoginCredentials credentials) : base(credentials)
        {
            m_log = new ZaltavexUtils.Log.Logger.Helper("ZaltaVexGroupware-" + credentials.Hostname);

            // The outcome of the connection attempt is not checked here.
            CreateGroupwareComConnection();
        }

        /// <summary>
        /// Get user settings
        /// </summary>
        /// <param name="gid"></param>
        /// <returns></returns>
        public string GetUserSettings(string gid)
        {
            return MethodInvoker("FunctionCall", "getusersettings", gid);
        }

        /// <summary>
        /// Set user settings
        /// </summary>
        /// <param name="gid"></param>
        /// <param name="settingsXml"></param>
        /// <returns></returns>
        public bool SetUserSettings(string gid, string settingsXml)
        {
            return BoolResult(MethodInvoker("FunctionCall", "setusersettings", gid, settingsXml));
        }

        /// <summary>
        /// Add folder to group
        /// </summary>
        /// <param name="gid"></param>
        /// <param name="paramList"></param>
        /// <returns></returns>
        public bool AddFolder(string gid, string user, ZaltaVexClassTypes.FolderClass folderClass = ZaltaVexClassTypes.FolderClass.SharedFolderClass, string paramList = "")
        {
            return BoolResult(MethodInvoker("FunctionCall", "addfolder", gid, user, string.Format("{0}", ZaltaVexClassTypes.ConvertFolderClassToTypeChar(folderClass)), paramList));
        }

        /// <summary>
        /// Unsubscribe from folder
        /// </summary>
        /// <param name="gid"></param>
        /// <param name="folder"></param>
        /// <returns></returns>
        public bool Unsubscribe(string gid, string folder)
        {
            return BoolResult(MethodInvoker("FunctionCall", "unsubscribe", gid, folder));
        }

        /// <summary>
        /// Delete item revision
        /// </summary>
        /// <param name="fid"></param>
        /// <param name="uid"></param>
        /// <param name="revId"></param>
        /// <returns></returns>
        public bool DeleteItemRevision(string fid, string uid, string revId)
        {
            return BoolResult(MethodInvoker("FunctionCall", "deleteitemrevision", fid, uid, revId));
        }

        /// <summary>
        /// Edit item revision
        /// </summary>
        /// <param name="fid"></param>
        /// <param name="uid"></param>
        /// <param name="revId"></param>
        /// <param name="updateParams"></param>
        /// <returns></returns>
        public bool EditItemRevision(string fid, string uid, string revId, string updateParams)
        {
            return BoolResult(MethodInvoker("FunctionCall", "edititemrevision", fid, uid, revId, updateParams));
        }

        /// <summary>
        /// Create item revision
        /// </summary>
        /// <param name="fid"></param>
        /// <param name="uid"></param>
        /// <returns>Returns RevId (timestamp)</returns>
        public string CreateRevision(string fid, string uid, string parameters = "")
        {
            return MethodInvoker("FunctionCall", "createrevision", fid, uid, parameters);
        }

        /// <summary>
        /// Check whether a revision exists for the current version of UID
        /// </summary>
        /// <param name="fid"></param>
        /// <param name="uid"></param>
        /// <returns></returns>
        public bool RevisionExistsForCurrentVersion(string fid, string uid)
        {
            var result = MethodInvoker("FunctionCall", "revisionexistsforcurrentversion", fid, uid);

            try
            {
                // A null result converts to 0 and so reads as false. A non-numeric one throws, is
                // logged below and also gives false. Only a value of exactly one counts as an
                // existing revision.
                return Convert.ToInt32(result) == 1;
            }
            catch (Exception e)
            {
                m_log.WriteLog(LogLevel.ERROR, "Error, while trying to detect if revision exists for current version: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns added attachment name or empty if error
        /// </summary>
        /// <param name="gid"></param>
        /// <param name="uid"></param>
        /// <param name="parameters"></param>
        /// <param name="value">base64 encoded value</param>
        /// <returns></returns>
        public string AddAttachment(string gid, string uid, string parameters, string value)
        {
            return MethodInvoker("FunctionCall", "addattachment", gid, uid, parameters, value);
        }

        public string GetAttachmentPath(string gid, string uid, string attName, string paramStr = "")
        {
            return MethodInvoker("FunctionCall", "getattachmentpath", gid, uid, attName, paramStr);
        }

        /// <summary>
        /// Content of a document's file (of a revision when given), found by the item's uid or, without one, by file name
        /// </summary>
        public string GetAttachment(string gid, string filename, string revId = "", string uid = "")
        {
            // The server receives gid, uid, filename, revId, which is not the parameter order;
            // nulls are sent as empty strings.
            return MethodInvoker("FunctionCall", "getattachment", gid, uid ?? "", filename, revId ?? "");
        }

        /// <summary>
        /// Get att list
        /// </summary>
        /// <param name="gid"></param>
        /// <param name="uid"></param>
        /// <param name="revId"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetAttachmentList(string gid, string uid, string revId = "")
        {
            var result = MethodInvoker("FunctionCall", "getattachmentlist", gid, uid, "", revId);

            return ParseItemList(result);
        }

        /// <summary>
        /// Get PIM item list
        /// </summary>
        /// <param name="fid"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetItemList(string fid)
        {
            var result = MethodInvoker("FunctionCall", "getitemlist", fid, "", "", "");

            return ParseItemList(result);
        }

        public List<Dictionary<string, string>> GetItemRevisionList(string fid, string iid, bool expanded)
        {
            var result = MethodInvoker("FunctionCall", "getitemrevisionlist", fid, iid, expanded ? "1" : "0", "");

            return ParseItemList(result);
        }

        /// <summary>
        /// Get PIM item info
        /// </summary>
        /// <param name="fid"></param>
        /// <param name="iid"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetItemInfo(string fid, string iid)
        {
            var result = ParseItemList(MethodInvoker("FunctionCall", "getiteminfo", fid, iid, "", ""));

            // Only the first parsed row is used; null when the server returned no data row.
            return result.Count > 0 ? result[0] : null;
        }

        /// <summary>
        /// Get PIM item representation
        /// </summary>
        /// <param name="fid"></param>
        /// <param name="iid"></param>
        /// <returns></returns>
        public string GetItemObject(string fid, string iid, string paramsStr = "")
        {
            return MethodInvoker("FunctionCall", "getitemobject", fid, iid, paramsStr, "");
        }

        /// <summary>
        /// Close folder
        /// </summary>
        /// <param name="fid"></param>
        /// <returns></returns>
        public string CloseFolder(string fid)
        {
            return MethodInvoker("FunctionCall", "closefolder", fid, "", "", "");
        }

        /// <summary>
        /// Login as user
        /// </summary>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool LoginUser(string user, string password)
        {
            // The session id is overwritten even when login fails, so an earlier session is
            // dropped from this object without a logout.
            m_sid = MethodInvoker("FunctionCall", "loginuser", user, password, "", "");
            if (m_sid == "0")
            {
                m_sid = null; // the server's failure answer, not a session
            }

            if (!string.IsNullOrEmpty(m_sid))
            {
                m_log.WriteLog(LogLevel.INFORMATION, "Logged as " + user);
                // Dispose reads this flag to decide whether to log out.
                m_connected = true;
            }
            else
            {
                m_log.WriteLog(LogLevel.INFORMATION, "Unable to login as " + user);
                m_connected = false;
            }

            return m_connected;
        }

        /// <summary>
        /// If superuser, substitute as normal user
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public string SubstituteUser(string user)
        {
            m_log.WriteLog(LogLevel.INFORMATION, "Substituting as user " + user);
            // Sends the current session id, so this must follow a successful login.
            return MethodInvoker("FunctionCall", "substituteuser", m_sid, user, "", "");
        }

        /// <summary>
        /// Return folder list
        /// </summary>
        /// <param name="gid"></param>
        /// <returns></returns>
        public string GetFolderList(string gid, string otherSelect = "")
        {
            return MethodInvoker("FunctionCall", "getfolderlist", gid, otherSelect, "", "");
        }

		/// <summary>
		/// Get folder list URL decoded
		/// </summary>
		/// <param name="gid"></param>
		/// <param name="fdrType"></param>
		/// <returns></returns>
		public HashSet<string> GetFolderListOfType(string gid, string fdrType)
		{
			// The whole list is URL-decoded as UTF-8 and then HTML-decoded before the rows are
			// split on CRLF; blank rows are dropped.
			var lines = new List<string>(System.Web.HttpUtility.HtmlDecode(System.Web.HttpUtility.UrlDecode(GetFolderList(gid), System.Text.Encoding.UTF8)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));

			HashSet<string> folderNames = new HashSet<string>();

			foreach (var row in lines)
			{
				var match = m_folderListParse.Match(row);

				if (!match.Success)
				{
					// A row the pattern rejects is logged and skipped, so one malformed row never
					// aborts the whole list.
					m_log.WriteLog(LogLevel.ERROR, "Folder line " + row + " doesn't match");
					continue;
				}

				// fdrType must not be null. The type comparison ignores case, but the HashSet
				// keeps names that differ only in case as separate entries and collapses exact
				// duplicates.
				if (fdrType.Equals(match.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
					folderNames.Add(match.Groups[1].Value);
			}

			return folderNames;
		}

        /// <summary>
        /// Set my vCard
        /// </summary>
        /// <param name="gid"></param>
        /// <returns></returns>
        public string SetMyVCard(string gid, string vcard)
        {
            return MethodInvoker("FunctionCall", "setmyvcard", gid, vcard, "", "");
        }

        /// <summary>
        /// Retrieve my vCard
        /// </summary>
        /// <param name="gid"></param>
        /// <returns></returns>
        public string GetMyVCard(string gid)
        {
            return MethodInvoker("FunctionCall", "getmyvcard", gid, "", "", "");
        }

        /// <summary>
        /// Open group with wildcard
        /// </summary>
        /// <param name="wildcard"></param>
        /// <returns></returns>
        public string OpenGroup(string wildcard = @"*")
        {
            return MethodInvoker("FunctionCall", "opengroup", m_sid, wildcard, "", "");
        }

        /// <summary>
        /// Open folder
        /// </summary>
        /// <param name="gid"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public string OpenFolder(string gid, string name)
        {
            return this.MethodInvokerBase64("openfolder", gid, name, "", "");
        }

        /// <summary>
        /// Add vCalendar with uid as oid
        /// </summary>
        /// <param name="fid">Calendar FID</param>
        /// <param name="vcard">Base64 encoded vCalendar representation</param>
        public string AddVCalendar(string fid, string vcard, string oid = "", bool eas = true)
        {
            // With eas set, the parameter list "EAS=8" is sent; otherwise the list is empty.
            return AddVCalendar(fid, vcard, oid, eas ? "EAS=8" : "");
        }

        public string AddVCalendar(string fid, string vcard, string oid, string paramList)
        {
            return this.MethodInvokerBase64("addvcalendar", fid, vcard, oid, paramList);
        }

        /// <summary>
        /// Deletes an item of a folder (fid) or of any folder of a group (gid)
        /// </summary>
        /// <returns>"1" on success, "" on failure (callers read it as a number or as non-empty)</returns>
        public string DeleteItem(string gid, string oid)
        {
            return Outcome(MethodInvoker("FunctionCall", "deleteitem", gid, oid, "0", ""));
        }

        /// <summary>
        /// Turns any raw server reply into "1" or "", so the wrappers that use it return one shape
        /// whatever the server answered.
        /// </summary>
        private static string Outcome(string result)
        {
            return BoolResult(result) ? "1" : string.Empty;
        }

        public string AddFolderRights(string gid, string folderName, string mailbox, string rights)
        {
            return this.MethodInvokerBase64("AddFolderRight", gid, folderName, mailbox, rights);
        }

        /// <summary>
        /// Add vCard with uid as oid
        /// </summary>
        /// <param name="fid">Contacts FID</param>
        /// <param name="vcard">Base64 encoded vCard representation</param>
        public string AddVCard(string fid, string vcard, string oid, bool eas)
        {
            return this.MethodInvokerBase64("addvcard", fid, vcard, oid, eas ? "EAS=8" : "");
        }

        /// <summary>
        /// Create new groupware folder
        /// </summary>
        /// <param name="fullName"></param>
        /// <param name="folderType"></param>
        /// <returns>"1" on success, "" on failure (callers read it as a bool or as non-empty)</returns>
        public string CreateFolder(string gid, string fullName, string folderType)
        {
            return Outcome(MethodInvokerBase64("AddFolder", gid, fullName, folderType, ""));
        }

        /// <returns>"1" on success, "" on failure (callers read it as a bool or as a number)</returns>
        public string DeleteFolder(string gid, string fullName)
        {
            return Outcome(MethodInvokerBase64("DeleteFolder", gid, fullName, "", ""));
        }

        /// <summary>
        /// Activate S/MIME certificate for user
        /// </summary>
        /// <param name="fid"></param>
        /// <param name="contactId"></param>
        /// <param name="certificate"></param>
        public string AddCertificate(string fid, string contactId, string certificate)
        {
            return MethodInvokerBase64("setcontactcertificate", fid, contactId, certificate, "");
        }

        /// <summary>
        /// Logout user
        /// </summary>
        public void LogoutUser()
        {
            // Cleared first, so if the logout call throws, Dispose will not try it again.
            m_connected = false;
            // A missing session is sent as an empty string rather than null.
            if (m_sid == null)
                m_sid = string.Empty;
            MethodInvoker("FunctionCall", "logoutuser", m_sid, "", "", "");
            m_sid = null;
        }

        /// <summary>
        /// Login as superuser and substitute user (pass null for superuser only)
        /// </summary>
        /// <param name="substitutedUser"></param>
        /// <returns></returns>
        public bool LoginAsSuperuser(string substitutedUser)
        {
            // Starts true so the error below is logged only for a failed substitution, not for a
            // failed or skipped login.
            bool substituted = true;

            bool loggedIn = false;

            if (!string.IsNullOrEmpty(m_credentials.GwUser) && !string.IsNullOrEmpty(m_credentials.GwPass) && LoginUser(m_credentials.GwUser, m_credentials.GwPass))
            {
                // Success requires the substitution as well. If it fails, the superuser session
                // stays open and m_connected stays true, so Dispose still logs it out.
                if (!string.IsNullOrEmpty(substitutedUser))
                    substituted = loggedIn = BoolResult(SubstituteUser(substitutedUser));
                else
                    loggedIn = true;
            }

            if (!substituted)
                m_log.WriteLog(LogLevel.ERROR, string.Format("Unable to substitute user, last error: {0}", LastError));

            return loggedIn;
        }

        /// <summary>
        /// The first CRLF row holds the '&amp;'-separated property names, and every later row
        /// becomes one dictionary whose keys ignore case. Null or empty input, input of only line
        /// breaks and a header-only list all give an empty list.
        /// </summary>
        private List<Dictionary<string, string>> ParseItemList(string itemListStr)
        {
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();

            if (string.IsNullOrEmpty(itemListStr))
                return result;

            var items = itemListStr.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            if (items.Length == 0)
            {
                m_log.WriteLog(LogLevel.ERROR, "Item list must contain at least headers row");
                return result;
            }

            if (items.Length == 1)
            {
                m_log.WriteLog(LogLevel.INFORMATION, "Item list is empty");
                return result;
            }

            // The header row is decoded before it is split, so a header name can never contain
            // '&'.
            var headers = System.Web.HttpUtility.HtmlDecode(System.Web.HttpUtility.UrlDecode(items[0])).Split('&');

            for (int i = 0; i < headers.Length; i++)
            {
                if (string.IsNullOrEmpty(headers[i]))
                    m_log.WriteLog(LogLevel.WARNING, string.Format("Property on position {0} will be skipped for all items, because it has empty property name: {1}", i + 1, string.Join("; ", headers)));
            }

            for (var i = 1; i < items.Length; i++)
            {
                // Values are only HTML-decoded before the split and URL-decoded after it, so an
                // encoded "%26" survives as a literal '&' inside one value. Headers "Name&Size"
                // over the row "A%26B&10" give Name = "A&B" and Size = "10".
                var values = System.Web.HttpUtility.HtmlDecode(items[i]).Split('&');

                // Fix data
                var minCount = Math.Min(values.Length, headers.Length);

                // Surplus values are dropped, and properties that have no value are simply absent
                // from the entry.
                if (values.Length != headers.Length)
                    m_log.WriteLog(LogLevel.WARNING, string.Format("Number of item property headers is {0}, however item entry consists of {1} values. Only first {2} properties will be considered for item {3}", headers.Length, values.Length, minCount, items[i]));

                Dictionary<string, string> entry = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                for (var j = 0; j < minCount; j++)
                {
                    // A column with an empty header is skipped for every row.
                    if (string.IsNullOrEmpty(headers[j]))
                        continue;

                    // Two non-empty headers that differ only in case make Add throw, because the
                    // keys ignore case.
                    entry.Add(headers[j], System.Web.HttpUtility.UrlDecode(values[j]));
                }

                result.Add(entry);
            }

            m_log.WriteLog(LogLevel.INFORMATION, string.Format("Parsed {0} items", result.Count));

            return result;
        }

        private bool CreateGroupwareComConnection()
        {
            // The constructor ignores this result.
            return CreateComConnection("ZaltaVexServer.Groupware");
        }

        /// <summary>
        /// Retrieve VCalendar from Zaltavex
        /// </summary>
        /// <param name="gid"></param>
        /// <param name="oid"></param>
        /// <returns></returns>
        public string GetVCalendarVersit(string gid, string oid)
        {
            return MethodInvoker("FunctionCall", "getvcalendar", gid, oid, "", "");
        }

        /// <summary>
        /// Retrieve VCard from Zaltavex
        /// </summary>
        /// <param name="gid"></param>
        /// <param name="oid"></param>
        /// <returns></returns>
        public string GetVCardVersit(string gid, string oid)
        {
            return MethodInvoker("FunctionCall", "getvcard", gid, oid, "", "");
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeat calls do nothing. Logout happens only on an explicit Dispose of a connected
        /// instance; the path where disposing is false does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if (disposing && m_connected)
                    LogoutUser();

                m_isDisposed = true;
            }
        }
    }
}
