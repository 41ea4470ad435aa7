/*
 * Boolean flags read by ImapRightsBuilder and GroupwareRightsBuilder: IsFolderOwner or
 * CanAdminister alone yields the full rights set, and each other flag adds its own letters.
 */
namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>One access right entry of a source folder.</summary>
    public interface IFolderPermission
    {
        bool IsFolderOwner { get; }
        bool CanCreateItems { get; }
        bool CanCreateSubFolders { get; }
        bool DeleteAllItems { get; }
        bool EditAllItems { get; }
        bool ReadFullItemDetails { get; }
        bool CanDeleteFolder { get; }
        bool CanAdminister { get; }
    }
}
