namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A change of an item in a folder.</summary>
    public interface IItemChange : IChange
    {
        /// <summary>
        /// The item this change refers to, as returned by IService.SyncFolderItems.
        /// </summary>
        IItem Item { get; }
    }
}
