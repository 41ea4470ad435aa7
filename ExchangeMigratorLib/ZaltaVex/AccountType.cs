namespace Zaltavex.ExchangeMigratorLib.ZaltaVex
{
    /// <summary>
    /// Values run 0 to 10 with no gaps. Casting an integer outside that range still gives an
    /// AccountType, because C# enums are not validated.
    /// </summary>
    public enum AccountType
    {
        /// <summary>
        /// Normal user
        /// </summary>
        User = 0,
        /// <summary>
        /// Mailing list
        /// </summary>
        MailingList = 1,
        /// <summary>
        /// Executable script
        /// </summary>
        Executable = 2,
        /// <summary>
        /// Notification script
        /// </summary>
        Notification = 3,
        /// <summary>
        /// Routing
        /// </summary>
        StaticRoute = 4,
        /// <summary>
        /// Public contact catalog
        /// </summary>
        Catalog = 5,
        /// <summary>
        /// List server executable (listname.lsv)
        /// </summary>
        ListServer = 6,
        /// <summary>
        /// Group
        /// </summary>
        Group = 7,
        /// <summary>
        /// Resource
        /// </summary>
        Resource = 8,
        /// <summary>
        /// Service
        /// </summary>
        Service = 9,
        /// <summary>
        /// Guest account
        /// </summary>
        Guest = 10,
    }
}
