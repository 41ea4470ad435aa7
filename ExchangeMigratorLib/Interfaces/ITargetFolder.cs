using System;
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorLib.IMAP;

namespace Zaltavex.ExchangeMigratorLib.Interfaces
{
    /// <summary>A folder mail is appended to on the target: an IMAP folder (ImapFolder) or an RCP archive folder (ArchiveFolder).</summary>
    public interface ITargetFolder
    {
        string TargetPath { get; }
        /// <summary>True while this folder still belongs to the given target IMAP connection.</summary>
        bool CheckTargetImapService(ImapService targetImapService);
        bool AppendMessage(byte[] content, out string uid, out string error, List<string> imapFlags, DateTime fileCreated);
        ITargetFolder CreateFolder(string name);
    }
}
