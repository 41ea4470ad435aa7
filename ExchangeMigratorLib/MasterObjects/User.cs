/*
 * Represents a migrated user mailbox. The constructor impersonates the user on the source service,
 * binds the standard special folders and records each folder id with its target folder type, then
 * creates the user's root folder. Only the Inbox bind decides MailboxIsAssociated. Afterwards the
 * object can copy the user's vCard to the target groupware and read categories from the source
 * service.
 */
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Root;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using Zaltavex.ZaltavexUtils.Log;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.MasterObjects
{
    public class User : MasterObjectBase
    {
        public bool MailboxIsAssociated { get; private set; }

        /// <summary>
        /// Returns the MigratedUser's own map, so additions persist on it; if the item is not a
        /// MigratedUser or its map is null, a new empty dictionary is returned on each access.
        /// </summary>
        public Dictionary<string, ZaltaVexFolderType> FolderTypeMap => (m_itemBase as MigratedUser)?.FolderTypeMap ?? new Dictionary<string, ZaltaVexFolderType>();

        /// <summary>
        /// The binds below run only after impersonation has been set on the shared service.
        /// </summary>
        public User(MigratedUser migratedUser, IMigrator parent, IService service) : base("User_" + migratedUser.SourceAddress, migratedUser, service)
        {
            // Set impersonification
            m_service.Impersonate(MigratorSettings.Instance.ExchangeServerImpersonificationType, migratedUser.Id(MigratorSettings.Instance.ExchangeServerImpersonificationType));

            // Results of the first four binds are ignored; a failure only leaves that folder out
            // of FolderTypeMap.
            BindSpecialFolder(WellKnownFolderName.JunkEmail);
            BindSpecialFolder(WellKnownFolderName.SentItems);
            BindSpecialFolder(WellKnownFolderName.DeletedItems);
            BindSpecialFolder(WellKnownFolderName.Drafts);
            // Only the Inbox result is kept, so a mailbox whose Inbox cannot be bound is treated
            // as not associated.
            MailboxIsAssociated = BindSpecialFolder(WellKnownFolderName.Inbox);
            m_log.WriteLog(LogLevel.WARNING, string.Format("Mailbox is{0} associated", MailboxIsAssociated ? "" : " not"));

            // Created last, after FolderTypeMap has been filled.
            m_rootFolderBase = new UserRootFolder(this, parent);
        }

        /// <summary>
        /// Does nothing when the source service returns a null or empty vCard, and only logs when
        /// login or saving fails, so callers get no result either way.
        /// </summary>
        public void SetVCard()
        {
            string vcard = m_service.GetUserVCard(m_itemBase.SourceDomain, (m_itemBase as MigratedUser).CompanyContactId, m_itemBase.SourceSID);
            if (string.IsNullOrEmpty(vcard))
            {
                return;
            }

            m_log.WriteLog(LogLevel.TRACE, vcard);
            using (var zaltavexgroupware = new Com.ZaltaVexGroupware(MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials()))
            {
                // Logs in as superuser on behalf of the source address; the using block disposes
                // the connection on every return path.
                if (!zaltavexgroupware.LoginAsSuperuser(m_itemBase.SourceAddress))
                {
                    m_log.WriteLog(LogLevel.ERROR, "Unable to save vcard. Login to IW failed");
                    return;
                }
                string id = zaltavexgroupware.OpenGroup("*");
                // BoolResult converts the raw reply of SetMyVCard, and on false the groupware's
                // last error text is logged.
                bool result = Groupware.ZaltaVexCom.BoolResult(zaltavexgroupware.SetMyVCard(id, vcard));
                if (!result)
                {
                    string lastError = zaltavexgroupware.GetLastError();
                    m_log.WriteLog(LogLevel.ERROR, "Failed to set user's vcard. Error: " + lastError);
                }
            }
        }

        public List<Category> GetCategories()
        {
            return m_service.GetCategories();
        }

        #region Private methods
        /// <summary>
        /// Maps the five bound special folders to target types, e.g. SentItems gives Sent and
        /// DeletedItems gives Trash; any other name, such as Calendar, gives Default.
        /// </summary>
        public static ZaltaVexFolderType WellKnownFolderNameToIwType(WellKnownFolderName name)
        {
            switch (name)
            {
                case WellKnownFolderName.Inbox:
                    return ZaltaVexFolderType.Inbox;
                case WellKnownFolderName.JunkEmail:
                    return ZaltaVexFolderType.Junk;
                case WellKnownFolderName.Drafts:
                    return ZaltaVexFolderType.Drafts;
                case WellKnownFolderName.SentItems:
                    return ZaltaVexFolderType.Sent;
                case WellKnownFolderName.DeletedItems:
                    return ZaltaVexFolderType.Trash;
                default:
                    return ZaltaVexFolderType.Default;
            }
        }

        /// <summary>
        /// Returns true only when the service yields a folder with an id and the map accepts it;
        /// adding an id already present makes Dictionary.Add throw, which is caught here, so that
        /// case also logs and returns false.
        /// </summary>
        private bool BindSpecialFolder(WellKnownFolderName folderName)
        {
            try
            {
                IFolder folder = m_service.Bind(folderName);
                if (folder == null || folder.Id == null)
                {
                    m_log.WriteLog(LogLevel.ERROR, string.Format("Failed to bind special folder {0}: folder not provided by service", folderName));
                    return false;
                }
                FolderTypeMap.Add(folder.Id, WellKnownFolderNameToIwType(folderName));
                return true;
            }
            catch (Exception ex)
            {
                m_log.WriteLog(LogLevel.ERROR, string.Format("Failed to bind special folder {0}: {1}", folderName, ex.Message));
                return false;
            }
        }
        #endregion
    }
}
