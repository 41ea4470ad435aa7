namespace Zaltavex.ExchangeMigratorDefs.Enums
{
    /// <summary>
    /// One vocabulary for a ZaltaVex folder: the role of a special folder (Sent, Trash and Drafts are also their target
    /// folder names, see FolderMapping.GetDefaultIwName) and the kind of content (its name is the IMAP CREATE TYPE).
    /// </summary>
    public enum ZaltaVexFolderType
    {
        /// <summary>
        /// Default is 0. Unspecified and NotSpecial are the same value, and so is JunkEmail with
        /// Junk.
        /// </summary>
        Default, Inbox, Junk, Sent, Trash, Drafts, RemovedFolder, Calendar, Contacts, Journal, Notes, Outbox,
        Unspecified = Default, NotSpecial = Default, JunkEmail = Junk,
        /// <summary>
        /// Content kinds start at 100 so they never clash with the folder roles 0 to 11. Mail is
        /// the same value as MAIL.
        /// </summary>
        MAIL = 100, APPOINTMENT, CONTACT, TASK, STICKY_NOTE, CUSTOM, MAIL_RSS,
        Mail = MAIL
    }

    /// <summary>
    /// Pattern of a recurring item; the Relative* names are the spellings TaskWrapper uses.
    /// </summary>
    public enum RecurrenceType
    {
        /// <summary>
        /// The Relative* names share their values with the Monthly/Yearly ones, so a comparison
        /// matches either spelling.
        /// </summary>
        Unknown, NoRecurrence, Daily, Weekly, Monthly, MonthlyRelative, Yearly, YearlyRelative, Regeneration,
        RelativeMonthly = MonthlyRelative, RelativeYearly = YearlyRelative
    }

    /// <summary>
    /// Extended message properties a source reads for journal entries.
    /// </summary>
    public enum PropertyType
    {
        CommonStart, CommonEnd, Categories, LogType, LogDuration
    }

    /// <summary>
    /// Message priority as a ZaltaVex rule sets or tests it (the X-Priority scale; 0 is none).
    /// </summary>
    public enum ZaltaVexMessagePriority
    {
        /// <summary>
        /// The values are fixed numbers; 1 and 5 have no name here.
        /// </summary>
        PRIORITY_NONE = 0, PRIORITY_HIGH = 2, PRIORITY_NORMAL = 3, PRIORITY_LOW = 4
    }
}
