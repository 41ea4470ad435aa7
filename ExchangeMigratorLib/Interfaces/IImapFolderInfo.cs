/*
 * Folder conventions of one server kind: the names of its public and resources folders, whether a
 * path with its flags is shared, mapping a flag to a folder class through the ref argument, and
 * building a subscribed-folder entry from a path and its flags.
 */
using System.Collections.Generic;
using ImapX.Collections;
using Zaltavex.ExchangeMigratorDefs.Interfaces;

namespace Zaltavex.ExchangeMigratorLib.Interfaces
{
    /// <summary>Vendor specific IMAP folder conventions (KerioFolderInfo, ZaltaVexFolderInfo).</summary>
    public interface IImapFolderInfo
    {
        string PublicFolderName { get; }
        string ResourcesFolderName { get; }
        bool IsSharedFolder(string path, IEnumerable<string> flags);
        bool DetectFolderClass(string flag, ref string folderClass);
        ISubscribedFolder GetSubscribedFolder(string path, FolderFlagCollection flags);
    }
}
