/*
 * Translates one IFolderPermission into a rights string, either in IMAP ACL letters or in
 * groupware letters. An owner or administrator always gets the full set, and 'a' is granted only
 * on that path. Otherwise each flag appends its letters in a fixed order, so equal permissions
 * give equal strings.
 */
using System.Text;
using Zaltavex.ExchangeMigratorDefs.Interfaces;

namespace Zaltavex.ExchangeMigratorLib.Utils
{
    /// <summary>
    /// IMAP ACL rights (RFC 4314 letters) of a source folder permission.
    /// </summary>
    public static class ImapRightsBuilder
    {
        public static string ConstructImapRights(IFolderPermission permission)
        {
            if (permission.IsFolderOwner || permission.CanAdminister)
            {
                return "lrswipkxtea";
            }
            var rights = new StringBuilder();
            // Lookup ("l") is always granted, even with no other right; full read adds "r" and
            // "s". For example, read plus create gives "lrsip".
            rights.Append(permission.ReadFullItemDetails ? "lrs" : "l");
            if (permission.EditAllItems)
            {
                rights.Append("w");
            }
            if (permission.CanCreateItems)
            {
                rights.Append("ip");
            }
            if (permission.CanCreateSubFolders)
            {
                rights.Append("k");
            }
            if (permission.CanDeleteFolder)
            {
                rights.Append("x");
            }
            if (permission.DeleteAllItems)
            {
                // Deleting all items grants both "t" and "e".
                rights.Append("te");
            }
            return rights.ToString();
        }
    }

    /// <summary>
    /// Groupware folder rights of a source folder permission: r read, i insert, w modify, t delete items,
    /// k create sub-folders, x delete the folder, a administer.
    /// </summary>
    public static class GroupwareRightsBuilder
    {
        public static string ConstructGroupwareRights(IFolderPermission permission)
        {
            if (permission.IsFolderOwner || permission.CanAdminister)
            {
                return "riwtkxa";
            }
            var rights = new StringBuilder();
            // There is no base letter here, so a permission with no flags gives an empty string.
            if (permission.ReadFullItemDetails)
            {
                rights.Append("r");
            }
            if (permission.CanCreateItems)
            {
                rights.Append("i");
            }
            if (permission.EditAllItems)
            {
                rights.Append("w");
            }
            if (permission.DeleteAllItems)
            {
                rights.Append("t");
            }
            if (permission.CanCreateSubFolders)
            {
                rights.Append("k");
            }
            if (permission.CanDeleteFolder)
            {
                rights.Append("x");
            }
            return rights.ToString();
        }
    }
}
