namespace Zaltavex.ExchangeMigratorJournal.Enums
{
    /// <summary>
    /// Outcome of an item's migration as the journal keeps it.
    /// </summary>
    public enum ItemState
    {
        SUCCEED = 0,
        FAILED = 1
    }

    /// <summary>
    /// Operating system of a ZaltaVex server; the Os* names are the same values (one vocabulary).
    /// </summary>
    public enum ZaltaVexServerOs
    {
        /// <summary>
        /// Each Os* alias has its member's value, so ToString may give either name for that value.
        /// </summary>
        Windows = 0, OsWindows = Windows,
        Linux = 1, OsLinux = Linux,
        Osx = 2, OsOsx = Osx
    }
}
