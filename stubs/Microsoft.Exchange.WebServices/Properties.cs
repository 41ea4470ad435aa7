// Stand-in for the EWS Managed API complex properties and small result types (Microsoft.Exchange.WebServices.Data):
// own code written from the callers in this repository; not the vendor's code. Only the members the callers use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class ComplexPropertyCollection<TComplexProperty> : ComplexProperty, IEnumerable<TComplexProperty>
        where TComplexProperty : ComplexProperty
    {
        internal readonly List<TComplexProperty> m_items = new List<TComplexProperty>();
        public int Count => m_items.Count;
        public TComplexProperty this[int index] => m_items[index];
        internal void InternalAdd(TComplexProperty item) => m_items.Add(item);
        public IEnumerator<TComplexProperty> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EmailAddress : ComplexProperty
    {
        public EmailAddress() { }
        public EmailAddress(string smtpAddress) { Address = smtpAddress; RoutingType = "SMTP"; }
        public EmailAddress(string name, string smtpAddress) : this(smtpAddress) { Name = name; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string RoutingType { get; set; }
        public override string ToString() => string.IsNullOrEmpty(Name) ? Address : $"{Name} <{Address}>";
    }

    public sealed class EmailAddressCollection : ComplexPropertyCollection<EmailAddress>
    {
    }

    public sealed class StringList : ComplexProperty, IEnumerable<string>
    {
        private readonly List<string> m_items = new List<string>();
        public StringList() { }
        public StringList(IEnumerable<string> strings) { m_items.AddRange(strings); }
        public int Count => m_items.Count;
        public void Add(string s) => m_items.Add(s);
        public IEnumerator<string> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => string.Join(",", m_items);
    }

    public sealed class MessageBody : ComplexProperty
    {
        public MessageBody() { }
        public MessageBody(string text) { Text = text; }
        public BodyType BodyType { get; set; } = BodyType.Text;
        public string Text { get; set; }
        public override string ToString() => Text;
    }

    public abstract class MimeContentBase : ComplexProperty
    {
        public string CharacterSet { get; set; }
        public byte[] Content { get; set; }
    }

    public sealed class MimeContent : MimeContentBase
    {
        public MimeContent() { }
        public MimeContent(string characterSet, byte[] content) { CharacterSet = characterSet; Content = content; }
    }

    public sealed class Flag : ComplexProperty
    {
        public ItemFlagStatus FlagStatus { get; set; }
    }

    public sealed class CompleteName : ComplexProperty
    {
        public string FullName { get; internal set; }
        public string GivenName { get; internal set; }
        public string Initials { get; internal set; }
        public string MiddleName { get; internal set; }
        public string NickName { get; internal set; }
        public string Suffix { get; internal set; }
        public string Surname { get; internal set; }
        public string Title { get; internal set; }
    }

    // ---- attachments ----

    public abstract class Attachment : ComplexProperty
    {
        public string Name { get; set; }
        public string ContentType { get; set; }
        public string ContentId { get; set; }
        public string ContentLocation { get; set; }
        public bool IsInline { get; set; }
        public int Size { get; internal set; }
    }

    public sealed class FileAttachment : Attachment
    {
        internal byte[] m_content;
        public byte[] Content => m_content;
        /// <summary>
        /// Writes only the bytes this stub already holds, or nothing when none are set, and makes
        /// no service call. In the EWS Managed API, Load(Stream) fetches the attachment content
        /// from Exchange into the stream.
        /// </summary>
        public void Load(Stream stream) => stream.Write(m_content ?? new byte[0], 0, m_content?.Length ?? 0);
    }

    public class ItemAttachment : Attachment
    {
        public Item Item { get; internal set; }
    }

    public sealed class AttachmentCollection : ComplexPropertyCollection<Attachment>
    {
    }

    // ---- extended properties ----

    public sealed class ExtendedProperty : ComplexProperty
    {
        internal ExtendedProperty(ExtendedPropertyDefinition definition, object value) { PropertyDefinition = definition; Value = value; }
        public ExtendedPropertyDefinition PropertyDefinition { get; }
        public object Value { get; set; }
    }

    public sealed class ExtendedPropertyCollection : ComplexPropertyCollection<ExtendedProperty>
    {
    }

    // ---- contact dictionaries ----

    public abstract class DictionaryProperty<TKey, TEntry> : ComplexProperty
    {
        internal readonly Dictionary<TKey, TEntry> m_entries = new Dictionary<TKey, TEntry>();
        public bool Contains(TKey key) => m_entries.ContainsKey(key);
        public TEntry this[TKey key] => m_entries[key];
        protected bool Get(TKey key, out TEntry entry) => m_entries.TryGetValue(key, out entry);
    }

    public sealed class EmailAddressDictionary : DictionaryProperty<EmailAddressKey, EmailAddress>
    {
        public bool TryGetValue(EmailAddressKey key, out EmailAddress emailAddress) => Get(key, out emailAddress);
    }

    public sealed class ImAddressDictionary : DictionaryProperty<ImAddressKey, string>
    {
        public bool TryGetValue(ImAddressKey key, out string imAddress) => Get(key, out imAddress);
    }

    public sealed class PhoneNumberDictionary : DictionaryProperty<PhoneNumberKey, string>
    {
        public bool TryGetValue(PhoneNumberKey key, out string phoneNumber) => Get(key, out phoneNumber);
    }

    public sealed class PhysicalAddressDictionary : DictionaryProperty<PhysicalAddressKey, PhysicalAddressEntry>
    {
        public bool TryGetValue(PhysicalAddressKey key, out PhysicalAddressEntry physicalAddress) => Get(key, out physicalAddress);
    }

    public sealed class PhysicalAddressEntry : ComplexProperty
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string CountryOrRegion { get; set; }
        public string PostalCode { get; set; }
    }

    // ---- contact groups ----

    public class GroupMember : ComplexProperty
    {
        public GroupMember() { }
        public GroupMember(string smtpAddress) { AddressInformation = new EmailAddress(smtpAddress); }
        public GroupMember(string name, string smtpAddress) { AddressInformation = new EmailAddress(name, smtpAddress); }
        public EmailAddress AddressInformation { get; internal set; }
    }

    public sealed class GroupMemberCollection : ComplexPropertyCollection<GroupMember>
    {
        public void Add(GroupMember member) => InternalAdd(member);
    }

    // ---- folder permissions ----

    public sealed class UserId : ComplexProperty
    {
        public UserId() { }
        public UserId(string primarySmtpAddress) { PrimarySmtpAddress = primarySmtpAddress; }
        public UserId(StandardUser standardUser) { StandardUser = standardUser; }
        public string PrimarySmtpAddress { get; set; }
        public StandardUser? StandardUser { get; set; }
    }

    public sealed class FolderPermission : ComplexProperty
    {
        public UserId UserId { get; set; } = new UserId();
        public bool CanCreateItems { get; set; }
        public bool CanCreateSubFolders { get; set; }
        public bool IsFolderOwner { get; set; }
        public PermissionScope EditItems { get; set; }
        public PermissionScope DeleteItems { get; set; }
        public FolderPermissionReadAccess ReadItems { get; set; }
    }

    public sealed class FolderPermissionCollection : ComplexPropertyCollection<FolderPermission>
    {
    }

    // ---- recurrence ----

    public sealed class DayOfTheWeekCollection : ComplexProperty, IEnumerable<DayOfTheWeek>
    {
        private readonly List<DayOfTheWeek> m_days = new List<DayOfTheWeek>();
        public int Count => m_days.Count;
        public void Add(DayOfTheWeek day) => m_days.Add(day);
        public IEnumerator<DayOfTheWeek> GetEnumerator() => m_days.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Recurrence : ComplexProperty
    {
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? NumberOfOccurrences { get; set; }
        public bool HasEnd => EndDate.HasValue || NumberOfOccurrences.HasValue;

        public abstract class IntervalPattern : Recurrence
        {
            public int Interval { get; set; } = 1;
        }

        public sealed class DailyPattern : IntervalPattern { }
        public sealed class DailyRegenerationPattern : IntervalPattern { }
        public sealed class WeeklyRegenerationPattern : IntervalPattern { }
        public sealed class MonthlyRegenerationPattern : IntervalPattern { }
        public sealed class YearlyRegenerationPattern : IntervalPattern { }

        public sealed class WeeklyPattern : IntervalPattern
        {
            public DayOfTheWeekCollection DaysOfTheWeek { get; } = new DayOfTheWeekCollection();
        }

        public sealed class MonthlyPattern : IntervalPattern
        {
            public int DayOfMonth { get; set; }
        }

        public sealed class RelativeMonthlyPattern : IntervalPattern
        {
            public DayOfTheWeek DayOfTheWeek { get; set; }
            public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
        }

        public sealed class YearlyPattern : Recurrence
        {
            public int DayOfMonth { get; set; }
            public Month Month { get; set; }
        }

        public sealed class RelativeYearlyPattern : Recurrence
        {
            public DayOfTheWeek DayOfTheWeek { get; set; }
            public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
            public Month Month { get; set; }
        }
    }

    // ---- inbox rules ----

    public sealed class MobilePhone : ComplexProperty
    {
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
    }

    public sealed class RulePredicateDateRange : ComplexProperty
    {
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
    }

    public sealed class RulePredicateSizeRange : ComplexProperty
    {
        public int? MinimumSize { get; set; }
        public int? MaximumSize { get; set; }
    }

    public sealed class RulePredicates : ComplexProperty
    {
        public StringList Categories { get; } = new StringList();
        public StringList ContainsBodyStrings { get; } = new StringList();
        public StringList ContainsHeaderStrings { get; } = new StringList();
        public StringList ContainsRecipientStrings { get; } = new StringList();
        public StringList ContainsSenderStrings { get; } = new StringList();
        public StringList ContainsSubjectOrBodyStrings { get; } = new StringList();
        public StringList ContainsSubjectStrings { get; } = new StringList();
        public FlaggedForAction? FlaggedForAction { get; set; }
        public EmailAddressCollection FromAddresses { get; } = new EmailAddressCollection();
        public StringList FromConnectedAccounts { get; } = new StringList();
        public bool HasAttachments { get; set; }
        public Importance? Importance { get; set; }
        public bool IsApprovalRequest { get; set; }
        public bool IsAutomaticForward { get; set; }
        public bool IsAutomaticReply { get; set; }
        public bool IsEncrypted { get; set; }
        public bool IsMeetingRequest { get; set; }
        public bool IsMeetingResponse { get; set; }
        public bool IsNonDeliveryReport { get; set; }
        public bool IsPermissionControlled { get; set; }
        public bool IsReadReceipt { get; set; }
        public bool IsSigned { get; set; }
        public bool IsVoicemail { get; set; }
        public StringList ItemClasses { get; } = new StringList();
        public StringList MessageClassifications { get; } = new StringList();
        public bool NotSentToMe { get; set; }
        public Sensitivity? Sensitivity { get; set; }
        public bool SentCcMe { get; set; }
        public bool SentOnlyToMe { get; set; }
        public EmailAddressCollection SentToAddresses { get; } = new EmailAddressCollection();
        public bool SentToMe { get; set; }
        public bool SentToOrCcMe { get; set; }
        public RulePredicateDateRange WithinDateRange { get; } = new RulePredicateDateRange();
        public RulePredicateSizeRange WithinSizeRange { get; } = new RulePredicateSizeRange();
    }

    public sealed class RuleActions : ComplexProperty
    {
        public StringList AssignCategories { get; } = new StringList();
        public FolderId CopyToFolder { get; set; }
        public bool Delete { get; set; }
        public EmailAddressCollection ForwardAsAttachmentToRecipients { get; } = new EmailAddressCollection();
        public EmailAddressCollection ForwardToRecipients { get; } = new EmailAddressCollection();
        public bool MarkAsRead { get; set; }
        public Importance? MarkImportance { get; set; }
        public FolderId MoveToFolder { get; set; }
        public bool PermanentDelete { get; set; }
        public EmailAddressCollection RedirectToRecipients { get; } = new EmailAddressCollection();
        public Collection<MobilePhone> SendSMSAlertToRecipients { get; } = new Collection<MobilePhone>();
        public ItemId ServerReplyWithMessage { get; set; }
        public bool StopProcessingRules { get; set; }
    }

    public sealed class Rule : ComplexProperty
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public int Priority { get; set; }
        public bool IsEnabled { get; set; } = true;
        public RulePredicates Conditions { get; } = new RulePredicates();
        public RuleActions Actions { get; } = new RuleActions();
        public RulePredicates Exceptions { get; } = new RulePredicates();
    }

    public sealed class RuleCollection : ComplexProperty, IEnumerable<Rule>
    {
        internal readonly List<Rule> m_rules = new List<Rule>();
        public int Count => m_rules.Count;
        public IEnumerator<Rule> GetEnumerator() => m_rules.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ---- out of office, availability ----

    public sealed class TimeWindow
    {
        public TimeWindow() { }
        public TimeWindow(DateTime startTime, DateTime endTime) { StartTime = startTime; EndTime = endTime; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public sealed class OofReply
    {
        public OofReply() { }
        public OofReply(string message) { Message = message; }
        public string Message { get; set; }
    }

    public sealed class OofSettings : ComplexProperty
    {
        public OofState State { get; set; }
        public OofExternalAudience ExternalAudience { get; set; }
        public OofExternalAudience AllowExternalOof { get; set; }
        public TimeWindow Duration { get; set; }
        public OofReply InternalReply { get; set; } = new OofReply();
        public OofReply ExternalReply { get; set; } = new OofReply();
    }

    public sealed class AttendeeInfo
    {
        public AttendeeInfo(string smtpAddress, MeetingAttendeeType attendeeType = MeetingAttendeeType.Required, bool excludeConflicts = false)
        {
            SmtpAddress = smtpAddress;
            AttendeeType = attendeeType;
            ExcludeConflicts = excludeConflicts;
        }
        public string SmtpAddress { get; set; }
        public MeetingAttendeeType AttendeeType { get; set; }
        public bool ExcludeConflicts { get; set; }
    }

    public sealed class WorkingHours : ComplexProperty
    {
        public TimeZoneInfo TimeZone { get; internal set; }
    }

    public sealed class AttendeeAvailability : ServiceResponse
    {
        internal AttendeeAvailability(ServiceError errorCode, string errorMessage) : base(errorCode, errorMessage) { }
        public WorkingHours WorkingHours { get; internal set; }
    }

    public sealed class GetUserAvailabilityResults
    {
        public ServiceResponseCollection<AttendeeAvailability> AttendeesAvailability { get; } = new ServiceResponseCollection<AttendeeAvailability>();
    }

    // ---- name resolution, groups, user configuration, impersonation ----

    public sealed class NameResolution
    {
        internal NameResolution(EmailAddress mailbox) { Mailbox = mailbox; }
        public EmailAddress Mailbox { get; }
    }

    public sealed class NameResolutionCollection : IEnumerable<NameResolution>
    {
        internal readonly List<NameResolution> m_items = new List<NameResolution>();
        public int Count => m_items.Count;
        public NameResolution this[int index] => m_items[index];
        public IEnumerator<NameResolution> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ExpandGroupResults : IEnumerable<EmailAddress>
    {
        internal readonly List<EmailAddress> m_members = new List<EmailAddress>();
        public int Count => m_members.Count;
        public IEnumerator<EmailAddress> GetEnumerator() => m_members.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class UserConfigurationDictionary : ComplexProperty, IEnumerable
    {
        internal readonly Dictionary<object, object> m_entries = new Dictionary<object, object>();
        public int Count => m_entries.Count;
        public object this[object key] { get => m_entries[key]; set => m_entries[key] = value; }
        public bool ContainsKey(object key) => m_entries.ContainsKey(key);
        public IEnumerator GetEnumerator() => m_entries.GetEnumerator();
    }

    public class UserConfiguration
    {
        internal UserConfiguration(string name) { Name = name; }
        public string Name { get; }
        public UserConfigurationDictionary Dictionary { get; } = new UserConfigurationDictionary();
        public byte[] XmlData { get; set; }

        /// <summary>
        /// The properties argument is ignored here, and the call is simply handed to service.Store.
        /// In the EWS Managed API, these properties choose which parts of the configuration
        /// (dictionary, XML data, binary data, id) are fetched from the server.
        /// </summary>
        public static UserConfiguration Bind(ExchangeService service, string name, WellKnownFolderName parentFolderName, UserConfigurationProperties properties)
            => service.Store.BindUserConfiguration(service, name, parentFolderName);
    }

    public sealed class ImpersonatedUserId
    {
        public ImpersonatedUserId() { }
        public ImpersonatedUserId(ConnectingIdType idType, string id) { IdType = idType; Id = id; }
        public ConnectingIdType IdType { get; set; }
        public string Id { get; set; }
    }
}
