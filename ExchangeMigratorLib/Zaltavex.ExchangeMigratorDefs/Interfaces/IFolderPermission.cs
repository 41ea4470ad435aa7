// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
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
