namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>
    /// Receives the messages, progress and end of a migration (MigratorCore).
    /// </summary>
    public interface IPageMigration
    {
        void ReportMessage(string message);
        void ReportProgress(int finished, int all);
        /// <summary>
        /// In ConsoleReporter this releases WaitForFinish and stores the result.
        /// </summary>
        void MigrationFinished(bool success);
    }

    /// <summary>
    /// The window that holds the wizard pages (no window exists; the type is named by IPage).
    /// </summary>
    public interface IPageParent
    {
    }

    /// <summary>
    /// A shared folder a user is subscribed to on the source.
    /// </summary>
    public interface ISubscribedFolder
    {
        /// <summary>
        /// The folder path and its owner on the source.
        /// </summary>
        string Path { get; }
        string Owner { get; }
    }
}
