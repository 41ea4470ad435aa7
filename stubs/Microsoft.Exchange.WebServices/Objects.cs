// Stand-in for the EWS Managed API object model (Microsoft.Exchange.WebServices.Data): ids, property definitions,
// schemas, property sets, views, service objects (items and folders) and change lists. Own code written from the
// callers in this repository; not the vendor's code. Only the members the callers use; the class hierarchy is the
// one the callers cast and inherit through.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class ComplexProperty
    {
    }

    public abstract class ServiceId : ComplexProperty
    {
        public string UniqueId { get; internal set; }
        public string ChangeKey { get; internal set; }
        public override string ToString() => UniqueId;
    }

    public sealed class FolderId : ServiceId
    {
        public FolderId(string uniqueId) { UniqueId = uniqueId; }
        public FolderId(WellKnownFolderName folderName) { FolderName = folderName; }
        public WellKnownFolderName? FolderName { get; }
        public static implicit operator FolderId(string uniqueId) => new FolderId(uniqueId);
        public static implicit operator FolderId(WellKnownFolderName folderName) => new FolderId(folderName);
        public override string ToString() => UniqueId ?? FolderName?.ToString();
    }

    public class ItemId : ServiceId
    {
        public ItemId(string uniqueId) { UniqueId = uniqueId; }
        public static implicit operator ItemId(string uniqueId) => new ItemId(uniqueId);
    }

    public class ConversationId : ServiceId
    {
    }

    // ---- property definitions, schemas, property sets, views ----

    public abstract class PropertyDefinitionBase
    {
    }

    public abstract class ServiceObjectPropertyDefinition : PropertyDefinitionBase
    {
    }

    public class PropertyDefinition : ServiceObjectPropertyDefinition
    {
        internal PropertyDefinition(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    public sealed class IndexedPropertyDefinition : PropertyDefinition
    {
        internal IndexedPropertyDefinition(string name, string index) : base(name) { Index = index; }
        public string Index { get; }
    }

    public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType) { Tag = tag; MapiType = mapiType; }
        public ExtendedPropertyDefinition(Guid propertySetId, int id, MapiPropertyType mapiType) { PropertySetId = propertySetId; Id = id; MapiType = mapiType; }
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, int id, MapiPropertyType mapiType) { PropertySet = propertySet; Id = id; MapiType = mapiType; }
        public int? Tag { get; }
        public int? Id { get; }
        public string Name { get; internal set; }
        public Guid? PropertySetId { get; }
        public DefaultExtendedPropertySet? PropertySet { get; }
        public MapiPropertyType MapiType { get; }

        public override bool Equals(object obj) => obj is ExtendedPropertyDefinition o && o.Tag == Tag && o.Id == Id && o.Name == Name
            && o.PropertySetId == PropertySetId && o.PropertySet == PropertySet;
        public override int GetHashCode() => (Tag ?? 0) ^ (Id ?? 0) ^ (Name?.GetHashCode() ?? 0);
        public static bool operator ==(ExtendedPropertyDefinition a, ExtendedPropertyDefinition b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ExtendedPropertyDefinition a, ExtendedPropertyDefinition b) => !(a == b);
    }

    public abstract class ServiceObjectSchema
    {
        internal static PropertyDefinition D(string name) => new PropertyDefinition(name);
        internal static IndexedPropertyDefinition X(string name, string index) => new IndexedPropertyDefinition(name, index);
    }

    public class FolderSchema : ServiceObjectSchema
    {
        public static readonly PropertyDefinition DisplayName = D(nameof(DisplayName)), Permissions = D(nameof(Permissions));
    }

    public class ItemSchema : ServiceObjectSchema
    {
        public static readonly PropertyDefinition AllowedResponseActions = D(nameof(AllowedResponseActions)), Attachments = D(nameof(Attachments)),
            Body = D(nameof(Body)), Categories = D(nameof(Categories)), ConversationId = D(nameof(ConversationId)), Culture = D(nameof(Culture)),
            DateTimeCreated = D(nameof(DateTimeCreated)), DateTimeReceived = D(nameof(DateTimeReceived)), DateTimeSent = D(nameof(DateTimeSent)),
            DisplayCc = D(nameof(DisplayCc)), DisplayTo = D(nameof(DisplayTo)), EffectiveRights = D(nameof(EffectiveRights)),
            HasAttachments = D(nameof(HasAttachments)), Importance = D(nameof(Importance)), InReplyTo = D(nameof(InReplyTo)),
            IsDraft = D(nameof(IsDraft)), IsFromMe = D(nameof(IsFromMe)), IsReminderSet = D(nameof(IsReminderSet)), IsResend = D(nameof(IsResend)),
            IsSubmitted = D(nameof(IsSubmitted)), ItemClass = D(nameof(ItemClass)), LastModifiedName = D(nameof(LastModifiedName)),
            LastModifiedTime = D(nameof(LastModifiedTime)), MimeContent = D(nameof(MimeContent)), ParentFolderId = D(nameof(ParentFolderId)),
            ReminderDueBy = D(nameof(ReminderDueBy)), ReminderMinutesBeforeStart = D(nameof(ReminderMinutesBeforeStart)),
            Sensitivity = D(nameof(Sensitivity)), Size = D(nameof(Size)), Subject = D(nameof(Subject));
    }

    public class ContactGroupSchema : ItemSchema
    {
        public static readonly PropertyDefinition Members = D(nameof(Members));
    }

    public class ContactSchema : ItemSchema
    {
        public static readonly PropertyDefinition AssistantName = D(nameof(AssistantName)), Birthday = D(nameof(Birthday)),
            BusinessHomePage = D(nameof(BusinessHomePage)), Children = D(nameof(Children)), Companies = D(nameof(Companies)),
            CompanyName = D(nameof(CompanyName)), CompleteName = D(nameof(CompleteName)), Department = D(nameof(Department)),
            DisplayName = D(nameof(DisplayName)), Generation = D(nameof(Generation)), GivenName = D(nameof(GivenName)), HasPicture = D(nameof(HasPicture)),
            Initials = D(nameof(Initials)), JobTitle = D(nameof(JobTitle)), Manager = D(nameof(Manager)), MiddleName = D(nameof(MiddleName)),
            Mileage = D(nameof(Mileage)), NickName = D(nameof(NickName)), OfficeLocation = D(nameof(OfficeLocation)),
            PostalAddressIndex = D(nameof(PostalAddressIndex)), Profession = D(nameof(Profession)), SpouseName = D(nameof(SpouseName)),
            Surname = D(nameof(Surname)), WeddingAnniversary = D(nameof(WeddingAnniversary));
        public static readonly IndexedPropertyDefinition EmailAddress1 = X("EmailAddresses", "EmailAddress1"),
            EmailAddress2 = X("EmailAddresses", "EmailAddress2"), EmailAddress3 = X("EmailAddresses", "EmailAddress3"),
            ImAddress1 = X("ImAddresses", "ImAddress1"), ImAddress2 = X("ImAddresses", "ImAddress2"), ImAddress3 = X("ImAddresses", "ImAddress3"),
            AssistantPhone = P(nameof(AssistantPhone)), BusinessFax = P(nameof(BusinessFax)), BusinessPhone = P(nameof(BusinessPhone)),
            BusinessPhone2 = P(nameof(BusinessPhone2)), Callback = P(nameof(Callback)), CarPhone = P(nameof(CarPhone)),
            CompanyMainPhone = P(nameof(CompanyMainPhone)), HomeFax = P(nameof(HomeFax)), HomePhone = P(nameof(HomePhone)),
            HomePhone2 = P(nameof(HomePhone2)), Isdn = P(nameof(Isdn)), MobilePhone = P(nameof(MobilePhone)), OtherFax = P(nameof(OtherFax)),
            OtherTelephone = P(nameof(OtherTelephone)), Pager = P(nameof(Pager)), PrimaryPhone = P(nameof(PrimaryPhone)),
            RadioPhone = P(nameof(RadioPhone)), Telex = P(nameof(Telex)), TtyTddPhone = P(nameof(TtyTddPhone)),
            BusinessAddressCity = A("Business", "City"), BusinessAddressCountryOrRegion = A("Business", "CountryOrRegion"),
            BusinessAddressPostalCode = A("Business", "PostalCode"), BusinessAddressState = A("Business", "State"),
            BusinessAddressStreet = A("Business", "Street"), HomeAddressCity = A("Home", "City"),
            HomeAddressCountryOrRegion = A("Home", "CountryOrRegion"), HomeAddressPostalCode = A("Home", "PostalCode"),
            HomeAddressState = A("Home", "State"), HomeAddressStreet = A("Home", "Street"), OtherAddressCity = A("Other", "City"),
            OtherAddressCountryOrRegion = A("Other", "CountryOrRegion"), OtherAddressPostalCode = A("Other", "PostalCode"),
            OtherAddressState = A("Other", "State"), OtherAddressStreet = A("Other", "Street");
        private static IndexedPropertyDefinition P(string key) => X("PhoneNumbers", key);
        private static IndexedPropertyDefinition A(string key, string field) => X("PhysicalAddresses", key + ":" + field);
    }

    public class TaskSchema : ItemSchema
    {
        public static readonly PropertyDefinition ActualWork = D(nameof(ActualWork)), AssignedTime = D(nameof(AssignedTime)),
            BillingInformation = D(nameof(BillingInformation)), ChangeCount = D(nameof(ChangeCount)), Companies = D(nameof(Companies)),
            CompleteDate = D(nameof(CompleteDate)), Contacts = D(nameof(Contacts)), DelegationState = D(nameof(DelegationState)),
            Delegator = D(nameof(Delegator)), DueDate = D(nameof(DueDate)), IsComplete = D(nameof(IsComplete)), IsRecurring = D(nameof(IsRecurring)),
            IsTeamTask = D(nameof(IsTeamTask)), Mileage = D(nameof(Mileage)), Mode = D(nameof(Mode)), Owner = D(nameof(Owner)),
            PercentComplete = D(nameof(PercentComplete)), Recurrence = D(nameof(Recurrence)), StartDate = D(nameof(StartDate)),
            Status = D(nameof(Status)), StatusDescription = D(nameof(StatusDescription)), TotalWork = D(nameof(TotalWork));
    }

    public sealed class PropertySet : IEnumerable<PropertyDefinitionBase>
    {
        public static readonly PropertySet IdOnly = new PropertySet(BasePropertySet.IdOnly);
        public static readonly PropertySet FirstClassProperties = new PropertySet(BasePropertySet.FirstClassProperties);
        private readonly List<PropertyDefinitionBase> m_list = new List<PropertyDefinitionBase>();

        public PropertySet() : this(BasePropertySet.IdOnly) { }
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            BasePropertySet = basePropertySet;
            m_list.AddRange(additionalProperties);
        }
        public PropertySet(IEnumerable<PropertyDefinitionBase> additionalProperties) : this(BasePropertySet.IdOnly, additionalProperties.ToArray()) { }
        public BasePropertySet BasePropertySet { get; set; }
        public int Count => m_list.Count;
        /// <summary>
        /// The shared IdOnly and FirstClassProperties sets accept Add and Remove in this stub,
        /// unlike EWS, where those static sets are read-only and throw on change.
        /// </summary>
        public void Add(PropertyDefinitionBase property) { if (!m_list.Contains(property)) m_list.Add(property); }
        public bool Remove(PropertyDefinitionBase property) => m_list.Remove(property);
        public IEnumerator<PropertyDefinitionBase> GetEnumerator() => m_list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator PropertySet(BasePropertySet basePropertySet) => new PropertySet(basePropertySet);
    }

    public abstract class ViewBase
    {
        public PropertySet PropertySet { get; set; }
    }

    public abstract class PagedView : ViewBase
    {
        protected PagedView(int pageSize, int offset, OffsetBasePoint offsetBasePoint)
        {
            PageSize = pageSize;
            Offset = offset;
            OffsetBasePoint = offsetBasePoint;
        }
        public int PageSize { get; set; }
        public int Offset { get; set; }
        public OffsetBasePoint OffsetBasePoint { get; set; }
    }

    public sealed class FolderView : PagedView
    {
        public FolderView(int pageSize, int offset = 0, OffsetBasePoint offsetBasePoint = OffsetBasePoint.Beginning) : base(pageSize, offset, offsetBasePoint) { }
    }

    // ---- service objects ----

    public abstract class ServiceObject
    {
        private Collection<PropertyDefinitionBase> m_loadedProperties = new Collection<PropertyDefinitionBase>();

        public ExchangeService Service { get; internal set; }
        /// <summary>
        /// IsDirty is always false in this stub, unlike EWS, where it turns true once a loaded
        /// property is changed and stays so until the object is saved or reloaded.
        /// </summary>
        public bool IsDirty => false;
        internal string StorePath { get; set; }

        public void Load() => Load(PropertySet.FirstClassProperties);

        /// <summary>Reads the object again from the stand-in store (all properties are served whatever the set asks for).</summary>
        public void Load(PropertySet propertySet)
        {
            Service.Store.Reload(Service, this, propertySet);
            foreach (var p in propertySet)
            {
                if (!m_loadedProperties.Contains(p))
                {
                    m_loadedProperties.Add(p);
                }
            }
        }

        public Collection<PropertyDefinitionBase> GetLoadedPropertyDefinitions() => m_loadedProperties;
    }

    public class Folder : ServiceObject
    {
        internal Folder() { }
        public FolderId Id { get; internal set; }
        public FolderId ParentFolderId { get; internal set; }
        public string DisplayName { get; set; }
        public string FolderClass { get; set; }
        public FolderPermissionCollection Permissions { get; } = new FolderPermissionCollection();

        public static Folder Bind(ExchangeService service, FolderId id) => service.Store.BindFolder(service, id);
        public static Folder Bind(ExchangeService service, WellKnownFolderName name) => service.Store.BindFolder(service, new FolderId(name));
    }

    public class CalendarFolder : Folder { internal CalendarFolder() { } }
    public class ContactsFolder : Folder { internal ContactsFolder() { } }
    public class TasksFolder : Folder { internal TasksFolder() { } }

    public class Item : ServiceObject
    {
        private MimeContent m_mimeContent;

        internal Item() { }
        internal string ContentFile { get; set; }

        public ItemId Id { get; internal set; }
        public FolderId ParentFolderId { get; internal set; }
        public string ItemClass { get; set; }
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        public StringList Categories { get; set; } = new StringList();
        public string Culture { get; set; }
        public DateTime DateTimeCreated { get; internal set; }
        public DateTime DateTimeReceived { get; internal set; }
        public DateTime DateTimeSent { get; internal set; }
        public DateTime LastModifiedTime { get; internal set; }
        public string DisplayCc { get; internal set; }
        public string DisplayTo { get; internal set; }
        public bool HasAttachments { get; internal set; }
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();
        public ExtendedPropertyCollection ExtendedProperties { get; } = new ExtendedPropertyCollection();
        public Flag Flag { get; set; } = new Flag();
        public Importance Importance { get; set; } = Importance.Normal;
        public bool IsDraft { get; internal set; }
        public bool IsResend { get; internal set; }
        public bool IsSubmitted { get; internal set; }
        public bool IsFromMe { get; internal set; }
        public bool IsReminderSet { get; set; }
        public DateTime ReminderDueBy { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public Sensitivity Sensitivity { get; set; }
        public int Size { get; internal set; }

        /// <summary>The item's MIME content, read from its content file on first use.</summary>
        public MimeContent MimeContent
        {
            get
            {
                if (m_mimeContent == null && ContentFile != null)
                {
                    // served with CRLF line ends, as EWS does, whatever the sample file has
                    var raw = File.ReadAllBytes(ContentFile);
                    var content = new List<byte>(raw.Length);
                    for (int i = 0; i < raw.Length; i++)
                    {
                        // Only a lone LF gets a CR put before it, so "a\nb" is served as "a\r\nb"
                        // while an existing "\r\n" passes through unchanged; EWS itself fetches
                        // this content from the server rather than from a local file.
                        if (raw[i] == '\n' && (i == 0 || raw[i - 1] != '\r'))
                        {
                            content.Add((byte)'\r');
                        }
                        content.Add(raw[i]);
                    }
                    m_mimeContent = new MimeContent("UTF-8", content.ToArray());
                }
                return m_mimeContent;
            }
            set { m_mimeContent = value; }
        }

        internal void ResetContent() => m_mimeContent = null;

        public static Item Bind(ExchangeService service, ItemId id) => service.Store.BindItem(service, id);
        /// <summary>
        /// The property set is ignored here and the item is bound exactly as by the two-argument
        /// overload, unlike EWS, which loads only the requested properties.
        /// </summary>
        public static Item Bind(ExchangeService service, ItemId id, PropertySet propertySet) => service.Store.BindItem(service, id);
    }

    public class EmailMessage : Item
    {
        internal EmailMessage() { }
        public bool IsRead { get; set; }
    }

    public sealed class PostItem : Item
    {
        internal PostItem() { }
    }

    public class Appointment : Item
    {
        internal Appointment() { }
    }

    public class Contact : Item
    {
        internal Contact() { }
        public string AssistantName { get; set; }
        public DateTime? Birthday { get; set; }
        public string BusinessHomePage { get; set; }
        public StringList Children { get; set; } = new StringList();
        public StringList Companies { get; set; } = new StringList();
        public string CompanyName { get; set; }
        public CompleteName CompleteName { get; internal set; } = new CompleteName();
        public string Department { get; set; }
        public string DisplayName { get; set; }
        public EmailAddressDictionary EmailAddresses { get; } = new EmailAddressDictionary();
        public string Generation { get; set; }
        public string GivenName { get; set; }
        public ImAddressDictionary ImAddresses { get; } = new ImAddressDictionary();
        public string JobTitle { get; set; }
        public string Manager { get; set; }
        public string MiddleName { get; set; }
        public string Mileage { get; set; }
        public string NickName { get; set; }
        public string OfficeLocation { get; set; }
        public PhoneNumberDictionary PhoneNumbers { get; } = new PhoneNumberDictionary();
        public PhysicalAddressDictionary PhysicalAddresses { get; } = new PhysicalAddressDictionary();
        public string Profession { get; set; }
        public string SpouseName { get; set; }
        public string Surname { get; set; }
        public DateTime? WeddingAnniversary { get; set; }
    }

    public class ContactGroup : Item
    {
        internal ContactGroup() { }
        public string DisplayName { get; set; }
        public GroupMemberCollection Members { get; } = new GroupMemberCollection();
    }

    public class Task : Item
    {
        internal Task() { }
        public int? ActualWork { get; set; }
        public DateTime? AssignedTime { get; internal set; }
        public string BillingInformation { get; set; }
        public int ChangeCount { get; internal set; }
        public StringList Companies { get; set; } = new StringList();
        public DateTime? CompleteDate { get; set; }
        public StringList Contacts { get; set; } = new StringList();
        public string Delegator { get; internal set; }
        public DateTime? DueDate { get; set; }
        public bool IsComplete { get; internal set; }
        public bool IsRecurring => Recurrence != null;
        public bool IsTeamTask { get; internal set; }
        public string Mileage { get; set; }
        public string Owner { get; internal set; }
        public double PercentComplete { get; set; }
        public Recurrence Recurrence { get; set; }
        public DateTime? StartDate { get; set; }
        public TaskStatus Status { get; set; }
        public string StatusDescription { get; internal set; }
        public int? TotalWork { get; set; }
    }

    // ---- changes and results ----

    public abstract class Change
    {
        public ChangeType ChangeType { get; internal set; }
    }

    public sealed class FolderChange : Change
    {
        public Folder Folder { get; internal set; }
        public FolderId FolderId { get; internal set; }
    }

    public sealed class ItemChange : Change
    {
        public Item Item { get; internal set; }
        public ItemId ItemId { get; internal set; }
    }

    public sealed class ChangeCollection<TChange> : IEnumerable<TChange> where TChange : Change
    {
        internal readonly List<TChange> m_changes = new List<TChange>();
        public int Count => m_changes.Count;
        public bool MoreChangesAvailable { get; internal set; }
        public string SyncState { get; internal set; }
        public IEnumerator<TChange> GetEnumerator() => m_changes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class FindFoldersResults : IEnumerable<Folder>
    {
        internal readonly List<Folder> m_folders = new List<Folder>();
        public bool MoreAvailable { get; internal set; }
        public int? NextPageOffset { get; internal set; }
        public IEnumerator<Folder> GetEnumerator() => m_folders.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ServiceResponse
    {
        internal ServiceResponse(ServiceError errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            Result = errorCode == ServiceError.NoError ? ServiceResult.Success : ServiceResult.Error;
        }
        public ServiceResult Result { get; }
        public ServiceError ErrorCode { get; }
        public string ErrorMessage { get; }
    }

    public sealed class ServiceResponseCollection<TResponse> : IEnumerable<TResponse> where TResponse : ServiceResponse
    {
        internal readonly List<TResponse> m_responses = new List<TResponse>();
        public int Count => m_responses.Count;
        public TResponse this[int index] => m_responses[index];
        public ServiceResult OverallResult => m_responses.Any(r => r.Result == ServiceResult.Error) ? ServiceResult.Error : ServiceResult.Success;
        public IEnumerator<TResponse> GetEnumerator() => m_responses.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
