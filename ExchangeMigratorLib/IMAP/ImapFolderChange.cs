/*
 * Describes one folder-level change. A create change carries the folder and its Id, a delete
 * change carries only the Id of a folder that has disappeared, and updates are not supported.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Items;
using Zaltavex.ZaltavexUtils.Log;
using ImapX;
using ImapX.Collections;
using Microsoft.Exchange.WebServices.Data;
using System;
using Zaltavex.ExchangeMigratorLib.Interfaces;

namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    public class ImapFolderChange : IFolderChange
    {
        private readonly Logger.Helper m_log = new Logger.Helper(nameof(ImapFolderChange));

        public ImapFolderChange()
        {
        }

        public string Id { get; private set; }

        public IFolder Folder { get; private set; }

        public ChangeType ChangeType { get; private set; }

        /// <summary>
        /// Any IFolder is accepted; any other object throws, and the Id is copied from the folder.
        /// </summary>
        public void InitCreate(object change)
        {
            if (change is IFolder folder)
            {
                Folder = folder;
                ChangeType = ChangeType.Create;
                Id = folder.Id;
                m_log.WriteLog(LogLevel.INFORMATION,
                    "Initialized as create change for folder ID=" + Id);
            }
            else
            {
                throw new NotImplementedException("ImapFolderChange requires ImapFolder type in Init()");
            }
        }

        /// <summary>
        /// Folder is null for deletes, so consumers must identify the removed folder by Id alone.
        /// </summary>
        public void InitDelete(string id)
        {
            Folder = null;
            ChangeType = ChangeType.Delete;
            Id = id;

            m_log.WriteLog(LogLevel.INFORMATION, "Initialized as delete change for folder ID=" + Id);
        }

        public void InitUpdate(object change)
        {
            throw new NotImplementedException();
        }
    }
}
