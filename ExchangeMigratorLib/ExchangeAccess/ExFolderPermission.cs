/*
 * Adapts an EWS FolderPermission to IFolderPermission, turning its scoped settings into plain
 * booleans.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    public class ExFolderPermission : IFolderPermission
    {
        public ExFolderPermission(FolderPermission permission)
        {
            this.m_permission = permission;
        }

        public bool IsFolderOwner
        {
            get { return this.m_permission.IsFolderOwner; }
        }

        public bool CanCreateItems
        {
            get { return this.m_permission.CanCreateItems; }
        }

        public bool CanCreateSubFolders
        {
            get { return this.m_permission.CanCreateSubFolders; }
        }

        public bool DeleteAllItems
        {
            // Only PermissionScope.All counts; any narrower scope, such as owned items only or
            // none, gives false.
            get { return this.m_permission.DeleteItems == PermissionScope.All; }
        }
        public bool EditAllItems
        {
            // Same rule as DeleteAllItems: editing counts only when the scope covers all items.
            get { return this.m_permission.EditItems == PermissionScope.All; }
        }
        public bool ReadFullItemDetails
        {
            // Only FullDetails read access counts; any lesser read level gives false.
            get { return this.m_permission.ReadItems == FolderPermissionReadAccess.FullDetails; }
        }

        /// <summary>
        /// Deleting and administering the folder are both granted from folder ownership alone.
        /// </summary>
        public bool CanDeleteFolder
        {
            get { return IsFolderOwner; }
        }

        public bool CanAdminister
        {
            get { return IsFolderOwner; }
        }


        private FolderPermission m_permission;
    }
}
