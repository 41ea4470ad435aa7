/*
 * Stores Exchange folders as directories on disk and writes their access rights as IMAP ACLs.
 * CreateFolder builds the folder's path from its parent's stored Path, or from the given base path
 * at the top level. It creates the directory and keeps the path in Path so child folders can build
 * on it. CreatePermissions rebuilds that same path, loads the folder's permissions when needed and
 * hands each entry to ZaltaVexApi.SetAcl with IMAP rights and an acl.dat file under the base path.
 * The shared JournalOperator records each folder once its rights are done, so later calls for it
 * return false without writing.
 */
using System;
using Zaltavex.ExchangeMigratorLib.Enums.Rights;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Precreated;
using Zaltavex.ExchangeMigratorLib.Extensions;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using System.IO;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Versit;
using Zaltavex.ExchangeMigratorLib.Tnef;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Protocols;
using Zaltavex.ExchangeMigratorLib.Enums;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Services;
using Zaltavex.ExchangeMigratorLib.MasterObjects;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers.Base;
using Microsoft.Exchange.WebServices.Autodiscover;
using Zaltavex.ExchangeMigratorLib.Eas;
using Zaltavex.ExchangeMigratorLib.Utils;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorLib.ExchangeAccess.ProxyObjects;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Base
{
    public abstract class IpfMailFolderBase : IpfStoreableFolderBase
    {
        public IpfMailFolderBase(MasterObjectBase parentObject, IpfFolderBase parentFolder, Folder rawFolderData, IMigrator parent, string groupwareIdentifier)
            : base(parentObject, parentFolder, rawFolderData, parent, groupwareIdentifier)
        {
            
        }

        /// <summary>
        /// Writes the current object into an Imap Folder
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
                DoDebugLog(string.Format("Saving folder {0} as mail folder", Conversions.EncodeModifiedBase64(this.FullName)));
                // Top-level folders have no parent Path and fall back to the given path; for
                // example, a parent Path of C:\mail\INBOX and an encoded name of Work give
                // C:\mail\INBOX\Work.
                string folderPath = ParentFolder != null && ParentFolder.Path != null ? ParentFolder.Path : path;
                this.Path = string.Format(@"{0}\{1}", folderPath, GetUtfEncodedFolderName());
                // CreateDirectory also creates missing parent directories and does not fail if the
                // directory already exists.
                Directory.CreateDirectory(this.Path);
                result = true;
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
                // A folder already in the journal returns false with an information log, and
                // nothing is rewritten.
                if (!JournalOperator.Instance.WereFolderPermissionsUpdated(folderId))
                {
                    // make sure the just loaded folder has loaded all the properties
                    if (!m_isDefaultFolder)
                    {
                        PropertySet requestedProperties = new PropertySet();
                        requestedProperties.Add(FolderSchema.Permissions);
                        requestedProperties.Add(FolderSchema.DisplayName);
                        m_rawFolderData.Load(requestedProperties);
                    }

                    DoDebugLog(string.Format("Updating permissions for folder {0} as mail folder", Conversions.EncodeModifiedBase64(this.FullName)));
                    string folderPath = ParentFolder != null && ParentFolder.Path != null ? ParentFolder.Path : path;
                    // Path is set again here, so it is available even when CreateFolder was not
                    // called first for this folder.
                    this.Path = string.Format(@"{0}\{1}", folderPath, GetUtfEncodedFolderName());

                    if (m_rawFolderData != null)
                    {
                        ZaltaVexApi iwApi = new ZaltaVexApi(credentials);
                        // The acl.dat file sits under the base path passed in, not under this
                        // folder's own directory, e.g. C:\mail\acl.dat for a path of C:\mail.
                        string acldatPath = string.Format("{0}\\acl.dat", path);

                        if (!IsIdenticalWithParent())
                        {
                            foreach (FolderPermission permission in m_rawFolderData.Permissions)
                            {
                                if (!String.IsNullOrEmpty(permission.UserId.PrimarySmtpAddress))
                                {
                                    // Every ampersand in the encoded full name is written as &amp;
                                    // before it reaches SetAcl, and SetAcl's outcome does not
                                    // change the result.
                                    iwApi.SetAcl(GetUtfEncodedFolderFullName().Replace("&", "&amp;"), permission.UserId.PrimarySmtpAddress, ParentObject.Address, acldatPath, ImapRightsBuilder.ConstructImapRights(permission));
                                }
                                else if (permission.UserId.StandardUser.HasValue)
                                {
                                    switch (permission.UserId.StandardUser.Value)
                                    {
                                        // The standard-user mapping is the reverse of the
                                        // groupware folder's: Anonymous becomes anyone here, and
                                        // Default becomes the owner's domain in square brackets.
                                        case StandardUser.Anonymous:
                                            iwApi.SetAcl(GetUtfEncodedFolderFullName().Replace("&", "&amp;"), "anyone", ParentObject.Address, acldatPath, ImapRightsBuilder.ConstructImapRights(permission));
                                            break;
                                        case StandardUser.Default:
                                            // Without a known domain the Default entry is skipped
                                            // without a log.
                                            if (ParentObject != null && !String.IsNullOrEmpty(ParentObject.Domain))
                                            {
                                                iwApi.SetAcl(GetUtfEncodedFolderFullName().Replace("&", "&amp;"), string.Format("[{0}]", ParentObject.Domain), ParentObject.Address, acldatPath, ImapRightsBuilder.ConstructImapRights(permission));
                                            }
                                            break;
                                    }
                                }
                                else
                                {
                                    // Entries with neither an SMTP address nor a standard user are
                                    // logged and skipped.
                                    DoLog(LogLevel.Error, "Saving ACL failed");
                                }
                            }
                        }
                        else
                        {
                            DoLog(LogLevel.Information, "Folder has ACLs identical with parent");
                        }
                    }
                    // Recording comes only after all entries are handled, so an exception above
                    // leaves the folder unrecorded and a later call retries it.
                    JournalOperator.Instance.FolderPermissionsUpdated(folderId);
                    createPermissionsResult = true;
                }
                else
                {
                    DoLog(LogLevel.Information, "Folder permissions already updated");                    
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
