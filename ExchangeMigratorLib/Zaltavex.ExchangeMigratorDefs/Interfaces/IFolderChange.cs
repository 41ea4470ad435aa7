namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A change in the folder hierarchy.</summary>
    public interface IFolderChange : IChange
    {
        /// <summary>
        /// The folder this hierarchy change refers to, as returned by IService.SyncFolderHierarchy.
        /// </summary>
        IFolder Folder { get; }
    }
}
