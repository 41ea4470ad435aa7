/*
 * Answers user lookups against the source server using the source login credentials. Group
 * expansion goes through a new account object that is given an empty callback. vCard retrieval
 * opens a groupware session for each call, logs in as superuser for the user, opens the group
 * named by an asterisk and reads the vCard. A failed login or group open is logged and gives null.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex {
    public class ZaltaVexUserProvider : IUserProvider {
        private Helper m_log = new Helper("ZaltaVexUserProvider");

        public void Dispose() {
        }

        public List<string> ExpandGroup(string sourceSID) {
            ZaltaVexAccount groupAccount = new ZaltaVexAccount(MigratorSettings.Instance.GetZaltaVexSourceLoginCredentials(), delegate { });
            return groupAccount.GetGroupMemberList(sourceSID);
        }

        public string GetUserVCard(string userDomainName, string companyContactId, string userId) {
            // The using block disposes the session on every return path, including the early null
            // returns.
            using (ZaltaVexGroupware gw = new ZaltaVexGroupware(MigratorSettings.Instance.GetZaltaVexSourceLoginCredentials())) {
                // we need to login as superuser, otherwise we won't be able to open Private Group
                if (!gw.LoginAsSuperuser(userId)) {
                    m_log.WriteLog(LogLevel.Error, $"Cannot get {userId} vcard. Login failed");
                    return null;
                }
                string pvtGroup = gw.OpenGroup("*");
                if (string.IsNullOrEmpty(pvtGroup)) {
                    m_log.WriteLog(LogLevel.Error, $"Cannot get {userId} vcard. Failed to open default group");
                    return null;
                }
                string myVCard = gw.GetMyVCard(pvtGroup);
                m_log.WriteLog(LogLevel.Debug, "My VCard: " + myVCard);

                // An empty vCard is returned as null, so callers need only a null check.
                return string.IsNullOrEmpty(myVCard) ? null : myVCard;
            }
        }
    }
}
