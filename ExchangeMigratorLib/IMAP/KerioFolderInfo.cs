/*
 * Describes folders on the Kerio target for the migrator. It supplies fixed names for the public
 * and resource folders, detects shared folders from their path and derives the folder class from
 * IMAP folder flags.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using ImapX.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    internal class KerioFolderInfo : IImapFolderInfo
    {
        private Dictionary<string, string> m_kerioFlagToFolderClass = new Dictionary<string, string>
        {
            { "\\KerioCalendar", "IPF.Appointment" },
            { "\\KerioContact", "IPF.Contact" },
            { "\\KerioNote", "IPF.StickyNote" },
            { "\\KerioTodo", "IPF.Task" }
        };
        private static Regex m_classRegex = new Regex(@"\\Class\(([^)]+)\)");
        /// <summary>
        /// A shared path starts with "~", then text before "@", then a domain containing a dot,
        /// then "/" followed by the folder path.
        /// </summary>
        private static readonly Regex m_sharedFolderRegex = new Regex(@"^~[^@]+@[^.]+\.[^/]+/.*$");

        public string PublicFolderName => "Public Folders";

        public string ResourcesFolderName => "KerioResources";

        /// <summary>
        /// Only the path is checked; flags is not used.
        /// </summary>
        public bool IsSharedFolder(string path, IEnumerable<string> flags)
        {
            return m_sharedFolderRegex.Match(path).Success;
        }

        /// <summary>
        /// A \Class(...) flag takes priority, so "\Class(IPF.Note)" sets folderClass to "IPF.Note".
        /// Otherwise the flag must match a table key exactly, case included. When the method
        /// returns false, folderClass is left unchanged.
        /// </summary>
        public bool DetectFolderClass(string flag, ref string folderClass)
        {
            var match = m_classRegex.Match(flag);
            if (match.Success)
            {
                folderClass = match.Groups[1].Value;
                return !string.IsNullOrEmpty(folderClass);
            }

            if (m_kerioFlagToFolderClass.ContainsKey(flag))
            {
                folderClass = m_kerioFlagToFolderClass[flag];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null for every path and flag set.
        /// </summary>
        public ISubscribedFolder GetSubscribedFolder(string path, FolderFlagCollection flags)
        {
            return null;
        }
    }
}
