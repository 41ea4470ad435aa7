namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>
    /// Interface to report in the GUI Mode
    /// </summary>
    public interface IGuiReporter
    {
        /// <summary>
        /// Virtual method.
        /// Adds info to common progress.
        /// </summary>
        /// <param name="message"></param>
        void TotalInfo(string message);

        /// <summary>
        /// Virtual method.
        /// Shows last updated mailbox while migration.
        /// </summary>
        /// <param name="message"></param>
        void CurrentAddress(string ownerName, string message);

        /// <summary>
        /// Virtual method.
        /// Shows that a new particular (folder, item etc, that we migrate) was found while migration.
        /// </summary>
        void NewItemFound(string ownerName, int increase);

        /// <summary>
        /// Virtual method. Shows that the worker around migration of particular mailbox is finished.
        /// </summary>
        /// <param name="ownerName">Mailbox</param>
        void Finished(string ownerName);


        /// <summary>
        /// Reports an error for one mailbox, with ownerName naming the mailbox as in
        /// CurrentAddress, NewItemFound and Finished.
        /// </summary>
        void ErrorReport(string ownerName, string message);
    }
}
