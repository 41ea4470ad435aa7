/*
 * Interprets IMAP ACL right letters collected as one string; each capability is true when any of
 * its letters is present. Ownership is fixed at construction by a case-insensitive comparison of
 * the given id with the owner.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using System;
using System.Linq;

namespace Zaltavex.ExchangeMigratorLib.IMAP {
    public class ImapFolderPermission : IFolderPermission {
        private string m_permissions;

        public ImapFolderPermission(string permissions, string owner, string id) { 
            m_permissions = permissions;
            IsFolderOwner = id.Equals(owner, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Letters are simply appended; duplicates do not affect the results, since every check
        /// only tests whether a letter is present.
        /// </summary>
        public void AddPermissions(string permissions) { m_permissions += permissions; }

        public bool IsFolderOwner { get; private set; }

        public bool CanCreateItems => m_permissions.Contains("i");

        /// <summary>
        /// Either of the two letters grants subfolder creation.
        /// </summary>
        public bool CanCreateSubFolders => m_permissions.Contains("k") || m_permissions.Contains("c");

        /// <summary>
        /// Either of the two letters grants item deletion.
        /// </summary>
        public bool DeleteAllItems => m_permissions.Contains("t") || m_permissions.Contains("d");

        public bool EditAllItems => m_permissions.Contains("w");

        public bool ReadFullItemDetails => m_permissions.Contains("r");

        public bool CanDeleteFolder => m_permissions.Contains("x");

        public bool CanAdminister => m_permissions.Contains("a");
    }
}
