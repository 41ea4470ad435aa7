/*
 * Contract for migrating one master object: it creates its item, explores, migrates, runs
 * after-migration work or aborts, and keeps statistics. Folders arrive through four queues by
 * state (already migrated, new, modified, deleted) and can be looked up by id. Skipped folders are
 * recorded so that their ids and paths can be queried later.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Common;

namespace Zaltavex.ExchangeMigratorLib.Interfaces
{
    /// <summary>The migrator of one master object (FolderMigratorBase for users and public folders, GroupMigration).</summary>
    public interface IMigrator
    {
        IService Service { get; }
        Zaltavex.ExchangeMigratorDefs.Items.Stats.Statistics.MasterObjectStats Statistics { get; set; }
        object CreateItem();
        void Explore();
        void Migrate();
        void AfterMigration();
        void Abort();
        void EnqueueAlreadyMigratedFolder(IpfStoreableFolderBase folder);
        void EnqueueNewFolder(IpfStoreableFolderBase folder);
        void EnqueueModifiedFolder(IpfGroupwareFolder folder);
        void EnqueueDeletedFolder(IpfRemovedFolder folder);
        IpfStoreableFolderBase GetFolder(string folderId);
        void AddSkippedFolder(IFolder folder);
        bool IsInSkippedFolders(string folderId);
        string SkippedFolderPath(string folderId);
    }
}
