/*
 * Declares what the migrator reads from any source folder: id and parent id, display name, two
 * folder class strings, a settable master object name with its statistics, permissions keyed by
 * string, the owning service, and three parameterless methods.
 */
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A folder on the source server (ExFolder, ImapFolder, ZaltaVexDocumentFolder).</summary>
    public interface IFolder
    {
        string Id { get; }
        string ParentFolderId { get; }
        string DisplayName { get; }
        string FolderClass { get; }
        string RawFolderClass { get; }
        string MasterObjectName { get; set; }
        Zaltavex.ExchangeMigratorDefs.Items.Stats.Statistics.MasterObjectStats MasterObjectStats { get; set; }
        Dictionary<string, IFolderPermission> Permissions { get; }
        IService Service { get; }
        void InitMigration();
        void FinalizeMigration();
        void LoadProperties();
    }
}
