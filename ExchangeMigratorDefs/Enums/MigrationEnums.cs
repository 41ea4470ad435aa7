namespace Zaltavex.ExchangeMigratorDefs.Enums
{
    /// <summary>
    /// Kind of the source server; ExchangeOnline names Office 365 and ImapServerZaltavex names the ZaltaVex source (one vocabulary).
    /// </summary>
    public enum MigrationSourceType
    {
        /// <summary>
        /// Values are explicit. Aliases share a value, so a switch cannot have a case for both
        /// names.
        /// </summary>
        Exchange = 0,
        Office365 = 1, ExchangeOnline = Office365,
        Kerio = 2,
        ZaltaVex = 3, ImapServerZaltavex = ZaltaVex,
        IMAPSourceOnly = 4,
        FromFile = 5,
        Internal = 6,
        Notes = 7
    }

    /// <summary>
    /// How Exchange public folders are migrated: not at all, all into one target, or one target per top folder.
    /// </summary>
    public enum PublicFoldersMigrationType
    {
        /// <summary>
        /// None is 0 and is therefore the default value of a field.
        /// </summary>
        None, AllInOne, OneInOne
    }
}

namespace Zaltavex.ExchangeMigratorDefs.Items.Enums
{
    /// <summary>
    /// Kind of a migrated directory object.
    /// </summary>
    public enum MigratedItemType
    {
        /// <summary>
        /// Unknown is 0 and is therefore the default value of a field.
        /// </summary>
        Unknown, User, MailingList, UserGroup, PublicFolder, StaticRoute, Resource, RoomResource, EquipmentResource, MailContact
    }
}
