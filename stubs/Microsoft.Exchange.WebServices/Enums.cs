// Stand-in for the enumerations of the EWS Managed API (Microsoft.Exchange.WebServices.Data): own code written
// from the callers in this repository; not the vendor's code. Only the values the callers name, plus the full
// ordered lists where the code compares values or reads them from settings.
using System;

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    /// <summary>Placeholder: the callers only import this namespace.</summary>
    public enum AutodiscoverErrorCode { NoError }
}

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }
    public enum ConnectingIdType { PrincipalName, SID, SmtpAddress }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum BodyType { HTML, Text }
    public enum ChangeType { Create, Update, Delete, ReadFlagChange }
    public enum DayOfTheWeek { Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Day, Weekday, WeekendDay }
    public enum DayOfTheWeekIndex { First, Second, Third, Fourth, Last }
    public enum Month { January = 1, February, March, April, May, June, July, August, September, October, November, December }
    public enum DefaultExtendedPropertySet { Meeting, Appointment, Common, PublicStrings, Address, InternetHeaders, CalendarAssistant, UnifiedMessaging, Task }
    public enum MapiPropertyType { Binary, BinaryArray, Boolean, CLSID, Double, Integer, IntegerArray, Long, Short, String, StringArray, SystemTime, SystemTimeArray }
    public enum Importance { Low, Normal, High }
    public enum Sensitivity { Normal, Personal, Private, Confidential }
    public enum ItemFlagStatus { NotFlagged, Flagged, Complete }
    public enum TaskStatus { NotStarted, InProgress, Completed, WaitingOnOthers, Deferred }
    public enum EmailAddressKey { EmailAddress1, EmailAddress2, EmailAddress3 }
    public enum ImAddressKey { ImAddress1, ImAddress2, ImAddress3 }
    public enum PhysicalAddressKey { Business, Home, Other }
    public enum PhoneNumberKey
    {
        AssistantPhone, BusinessFax, BusinessPhone, BusinessPhone2, Callback, CarPhone, CompanyMainPhone, HomeFax, HomePhone,
        HomePhone2, Isdn, MobilePhone, OtherFax, OtherTelephone, Pager, PrimaryPhone, RadioPhone, Telex, TtyTddPhone
    }
    public enum PermissionScope { None, Owned, All }
    public enum FolderPermissionReadAccess { None, TimeOnly, TimeAndSubjectAndLocation, FullDetails }
    public enum StandardUser { Default, Anonymous }
    public enum SyncFolderItemsScope { NormalItems, NormalAndAssociatedItems }
    public enum OffsetBasePoint { Beginning, End }
    public enum ResolveNameSearchLocation { DirectoryOnly, DirectoryThenContacts, ContactsOnly, ContactsThenDirectory }
    public enum UserConfigurationProperties { Id, Dictionary, XmlData, BinaryData, All }
    public enum OofState { Disabled, Enabled, Scheduled }
    public enum OofExternalAudience { None, Known, All }
    public enum FlaggedForAction { Any, Call, DoNotForward, FollowUp, FYI, Forward, NoResponseNecessary, Read, Reply, ReplyToAll, Review }
    public enum MeetingAttendeeType { Organizer, Required, Optional, Room, Resource }
    public enum AvailabilityData { FreeBusy, Suggestions, FreeBusyAndSuggestions }
    public enum ServiceResult { Success, Warning, Error }
    /// <summary>
    /// Only these ten codes exist in this stub. The EWS Managed API's ServiceError defines many
    /// more, so any other server error has no value to map to here.
    /// </summary>
    public enum ServiceError
    {
        NoError, ErrorAccessDenied, ErrorFolderNotFound, ErrorInvalidIdMalformed, ErrorItemNotFound, ErrorNameResolutionNoResults,
        ErrorNonExistentMailbox, ErrorServerBusy, ErrorInvalidSyncStateData, ErrorItemCorrupt
    }

    [Flags]
    public enum TraceFlags : long { None = 0, EwsRequest = 1, EwsResponse = 2, EwsResponseHttpHeaders = 4, All = 0x7FFFFFFF }

    /// <summary>
    /// This stub holds fewer names than the EWS Managed API's WellKnownFolderName, which lists
    /// further distinguished folders.
    /// </summary>
    public enum WellKnownFolderName
    {
        Calendar, Contacts, DeletedItems, Drafts, Inbox, Journal, Notes, Outbox, SentItems, Tasks, MsgFolderRoot,
        PublicFoldersRoot, Root, JunkEmail, SearchFolders, VoiceMail, RecipientCache, SyncIssues
    }
}
