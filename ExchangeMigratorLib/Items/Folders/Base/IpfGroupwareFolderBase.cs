/*
 * Writes Exchange folders and their access rights into a groupware store through a superuser
 * session on the mailbox owner's account. Each operation opens a ZaltaVexGroupware session with
 * the given credentials, logs in as superuser for ParentObject.Address, opens the group and
 * addresses the folder by its FullName. CreatePermissions uses the shared JournalOperator to skip
 * folders whose rights it has already recorded. It loads the folder's permission list from
 * Exchange when needed and translates each entry into a groupware rights string. Both methods
 * catch every exception, log it and return false.
 */
using System;
using Zaltavex.ExchangeMigratorLib.Enums.Rights;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Precreated;
using Zaltavex.ExchangeMigratorLib.Extensions;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Versit;
using Zaltavex.ExchangeMigratorLib.Tnef;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Enums;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers.Base;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Utils;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorLib.MasterObjects;
using Zaltavex.ExchangeMigratorLib.ExchangeAccess.ProxyObjects;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Base
{
    public abstract class IpfGroupwareFolderBase : IpfStoreableFolderBase
    {
        public IpfGroupwareFolderBase(MasterObjectBase parentObject, IpfFolderBase parentFolder, Folder rawFolderData, IMigrator parent, string groupwareIdentifier)
            : base(parentObject, parentFolder, rawFolderData, parent, groupwareIdentifier)
        {
        }

        /// <summary>
        /// Writes the current object into a Groupware Folder
        /// </summary>
        /// <param name="path"></param>
        /// <param name="credentials">Groupware login credentials</param>
        /// <returns>
        ///     true -> success
        ///     false -> failure
        /// </returns>
        public override bool CreateFolder(string path, LoginCredentials credentials)
        {
            bool result = false;
            try
            {
                DoDebugLog(string.Format("Saving folder {0} as groupware folder", this.Name));
                using (ZaltaVexGroupware iwGroupware = new ZaltaVexGroupware(credentials))
                {
                    // Logout runs only after a successful login; the using block disposes the
                    // session on every path, including exceptions.
                    if (iwGroupware.LoginAsSuperuser(this.ParentObject.Address))
                    {
                        string openGroup = iwGroupware.OpenGroup();
                        // Success means the groupware returned a non-empty string for the new
                        // folder, which is named by FullName and tagged with
                        // m_groupwareIdentifier.
                        result = !String.IsNullOrEmpty(iwGroupware.CreateFolder(openGroup, this.FullName, m_groupwareIdentifier));                        
                        iwGroupware.LogoutUser();
                    }
                    else
                    {
                        this.DoLog(LogLevel.Error, "Unable to login as a superuser");
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
                DoLog(LogLevel.Error, string.Format("Saving folder failed: {0}, {1}", ex.Message, ex.StackTrace));
            }
            return result;
        }

        public override bool CreatePermissions(string path, LoginCredentials credentials)
        {
            bool createPermissionsResult = false;
            try
            {
                // make sure no folder has recursevely deeper permissions
                string folderId = m_rawFolderData.Id.UniqueId;
                // The journal is keyed by the EWS unique id, so the same folder met again
                // elsewhere in the tree is not processed twice; in that case the method logs and
                // returns false.
                if (!JournalOperator.Instance.WereFolderPermissionsUpdated(folderId))
                {
                    // The folder is recorded before any rights are written, so a later failed
                    // login, failed rights call or exception still leaves it recorded and a repeat
                    // call skips it.
                    JournalOperator.Instance.FolderPermissionsUpdated(folderId);
                    // make sure the just loaded folder has loaded all the properties
                    if (!m_isDefaultFolder)
                    {
                        PropertySet requestedProperties = new PropertySet();
                        requestedProperties.Add(FolderSchema.Permissions);
                        requestedProperties.Add(FolderSchema.DisplayName);
                        m_rawFolderData.Load(requestedProperties);
                    }

                    DoDebugLog(string.Format("Updating folder {0} permission", this.Name));
                    using (ZaltaVexGroupware iwGroupware = new ZaltaVexGroupware(credentials))
                    {
                        if (iwGroupware.LoginAsSuperuser(this.ParentObject.Address))
                        {
                            string openGroup = iwGroupware.OpenGroup();

                            // Starts as true so a folder with no entries, or whose ACLs match its
                            // parent, counts as success once logged in.
                            createPermissionsResult = true;

                            if (!IsIdenticalWithParent())
                            {
                                if (m_rawFolderData != null && m_rawFolderData.Permissions != null)
                                {
                                    foreach (FolderPermission permission in m_rawFolderData.Permissions)
                                    {
                                        // Each entry is logged before it is translated, including
                                        // entries that are later dropped.
                                        FlushPermissionsToLogs(permission);
                                        if (!String.IsNullOrEmpty(permission.UserId.PrimarySmtpAddress))
                                        {
                                            // Each rights call overwrites the result, so only the
                                            // last entry written decides it: with three entries
                                            // where the second fails and the third succeeds, the
                                            // method returns true.
                                            createPermissionsResult = !String.IsNullOrEmpty(iwGroupware.AddFolderRights(openGroup, this.FullName, permission.UserId.PrimarySmtpAddress, GroupwareRightsBuilder.ConstructGroupwareRights(permission)));
                                        }
                                        else if (permission.UserId.StandardUser.HasValue)
                                        {
                                            switch (permission.UserId.StandardUser.Value)
                                            {
                                                // The Exchange Default user maps to the groupware
                                                // principal anyone.
                                                case StandardUser.Default:
                                                    createPermissionsResult = !String.IsNullOrEmpty(iwGroupware.AddFolderRights(openGroup, this.FullName, "anyone", GroupwareRightsBuilder.ConstructGroupwareRights(permission)));
                                                    break;
                                                case StandardUser.Anonymous:
                                                    // Anonymous maps to the owner's domain in square
                                                    // brackets, e.g. [example.com]; without a known
                                                    // domain the entry is dropped and the result is left
                                                    // unchanged.
                                                    if (ParentObject != null && !String.IsNullOrEmpty(ParentObject.Domain))
                                                    {
                                                        createPermissionsResult = !String.IsNullOrEmpty(iwGroupware.AddFolderRights(openGroup, this.FullName, "[" + ParentObject.Domain + "]", GroupwareRightsBuilder.ConstructGroupwareRights(permission)));
                                                    }
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            // An entry with neither an SMTP address nor a standard
                                            // user is only logged; the result keeps its previous
                                            // value.
                                            DoLog(LogLevel.Error, "Saving ACL failed");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                DoLog(LogLevel.Information, "Folder has ACLs identical with parent");
                            }
                            iwGroupware.LogoutUser();
                        }
                        else
                        {
                            this.DoLog(LogLevel.Error, "Unable to login as a superuser");
                        }
                    }
                }
                else
                {
                    DoLog(LogLevel.Error, "Permissions already updated, skipping");
                }
            }
            catch (Exception ex)
            {
                createPermissionsResult = false;
                DoLog(LogLevel.Error, string.Format("Saving folder failed: {0}, {1}", ex.Message, ex.StackTrace));
            }
            return createPermissionsResult;
        }
        

    }
}
