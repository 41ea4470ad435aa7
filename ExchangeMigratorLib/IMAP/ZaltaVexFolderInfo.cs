/*
 * Interprets the folder flags a ZaltaVex IMAP server reports. The \Shared flag marks a shared
 * folder, a class flag such as \Contact or \Event selects the Exchange folder class, and an
 * \Owner_ flag names the owner of a subscribed folder. It also supplies fixed names for the public
 * and resources folders.
 */
namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    using Zaltavex.ExchangeMigratorDefs.Interfaces;
    using Zaltavex.ExchangeMigratorLib.ZaltaVex;
    using Zaltavex.ExchangeMigratorLib.Interfaces;

    using ImapX.Collections;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    internal class ZaltaVexFolderInfo : IImapFolderInfo
    {
        Zaltavex.ZaltavexUtils.Log.Logger.Helper m_log = new ZaltavexUtils.Log.Logger.Helper("ZaltaVexFolderInfo");
        /// <summary>
        /// Captures the text after a backslash up to the first dot, so "\Task" and "\Task.x" both
        /// give "Task"; the match is not anchored to the start.
        /// </summary>
        private static Regex m_classRegex = new Regex(@"\\([^.]+)(?:\.{0,1}[^.]*)");
        private static readonly Regex m_sharedFolderRegex = new Regex(@"^[^@]+@[^.]+\.[^/]+/.*$");
        private static readonly Regex m_folderIdRegex = new Regex(@"^\\FolderID_([a-zA-Z0-9]+)$");
        public string PublicFolderName => "Public";
        public string ResourcesFolderName => "MigratedResources";
        private static string m_OwnerFlag = @"\Owner_";

        /// <summary>
        /// The path is not used, and the flag must match exactly, case included.
        /// </summary>
        public bool IsSharedFolder(string path, IEnumerable<string> folderFlags) => folderFlags.Contains(@"\Shared");
        /// <summary>
        /// folderClass is written only when the flag maps to a class; for example, "\Event" sets
        /// IPF.Appointment and returns true. Unknown or unmatched flags return false and leave the
        /// caller's value as it was.
        /// </summary>
        public bool DetectFolderClass(string flag, ref string folderClass)
        {
            var match = m_classRegex.Match(flag);
            if (!match.Success)
            {
                return false;
            }
            // Lowercasing makes the class name match regardless of the flag's letter case.
            switch (match.Groups[1].Value.ToLowerInvariant())
            {
                case "files":
                    folderClass = "IPF.ShortcutFolder";
                    break;
                case "contact":
                    folderClass = "IPF.Contact";
                    break;
                case "journal":
                    folderClass = "IPF.Journal";
                    break;
                case "task":
                    folderClass = "IPF.Task";
                    break;
                case "note":
                    folderClass = "IPF.StickyNote";
                    break;
                case "event":
                    folderClass = "IPF.Appointment";
                    break;
                case "rss":
                    folderClass = "IPF.Note.OutlookHomepage";
                    break;
                default:
                    return false;
            }
            return true;
        }

        public ISubscribedFolder GetSubscribedFolder(string path, FolderFlagCollection flags)
        {
            // The first flag starting with \Owner_, in any letter case, wins, and the rest of it
            // is the owner; for example, "\Owner_x" gives "x".
            foreach(var flag in flags)
            {
                if (flag.StartsWith(m_OwnerFlag, StringComparison.OrdinalIgnoreCase))
                {
                    string owner = flag.Substring(m_OwnerFlag.Length);
                    return new ZaltaVexSubscribedFolder(path, owner);
                }                    
            }

            // Null is returned when no owner flag exists, so callers must handle a missing
            // subscribed folder.
            m_log.WriteLog(ZaltavexUtils.Log.LogLevel.ERROR, "Owner_* flag not provided for " + path + " folder. ");
            return null;
        }
    }
}
