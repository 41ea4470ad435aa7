// Stand-in for the EWS Managed API service classes (ExchangeServiceBase, ExchangeService, credentials, exceptions,
// tracing; Microsoft.Exchange.WebServices.Data): own code written from the callers in this repository; not the
// vendor's code. The service talks to no web server: its Url names a local folder served by FolderStore.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public abstract class ExchangeCredentials
    {
    }

    public sealed class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(string username, string password) { Username = username; Password = password; }
        public WebCredentials(string username, string password, string domain) : this(username, password) { Domain = domain; }
        public string Username { get; }
        public string Password { get; }
        public string Domain { get; }
    }

    public sealed class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token) { Token = token; }
        public string Token { get; }
    }

    public class ServiceLocalException : Exception
    {
        public ServiceLocalException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class PropertyException : ServiceLocalException
    {
        public PropertyException(string message) : base(message) { }
    }

    public class ServiceObjectPropertyException : PropertyException
    {
        public ServiceObjectPropertyException(string message, PropertyDefinitionBase propertyDefinition) : base(message) { PropertyDefinition = propertyDefinition; }
        public PropertyDefinitionBase PropertyDefinition { get; }
    }

    public class ServiceRemoteException : Exception
    {
        public ServiceRemoteException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class ServiceRequestException : ServiceRemoteException
    {
        public ServiceRequestException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class ServiceResponseException : ServiceRemoteException
    {
        public ServiceResponseException(ServiceResponse response) : base(response.ErrorMessage) { Response = response; }
        public ServiceResponse Response { get; }
        public ServiceError ErrorCode => Response.ErrorCode;
    }

    public abstract class ExchangeServiceBase
    {
        protected ExchangeServiceBase(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone)
        {
            RequestedServerVersion = requestedServerVersion;
            TimeZone = timeZone ?? TimeZoneInfo.Local;
        }

        public ExchangeCredentials Credentials { get; set; }
        public ExchangeVersion RequestedServerVersion { get; }
        public TimeZoneInfo TimeZone { get; }
        public int Timeout { get; set; } = 100000;
        public bool TraceEnabled { get; set; }
        public TraceFlags TraceFlags { get; set; } = TraceFlags.All;
        public ITraceListener TraceListener { get; set; }

        internal void Trace(TraceFlags flag, string message)
        {
            if (TraceEnabled && TraceListener != null && (TraceFlags & flag) != 0)
            {
                TraceListener.Trace(flag.ToString(), message);
            }
        }
    }

    /// <summary>
    /// The EWS service. Its Url is a file: URI or a folder path: every call is answered by the folder-backed
    /// Exchange stand-in (<see cref="FolderStore"/>), which checks the credentials and the impersonated mailbox.
    /// </summary>
    public sealed class ExchangeService : ExchangeServiceBase
    {
        private Uri m_url;
        private FolderStore m_store;

        public ExchangeService(TimeZoneInfo timeZone) : this(ExchangeVersion.Exchange2013_SP1, timeZone) { }
        public ExchangeService(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone) : base(requestedServerVersion, timeZone) { }
        public ExchangeService(ExchangeVersion requestedServerVersion = ExchangeVersion.Exchange2013_SP1) : this(requestedServerVersion, null) { }

        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        public Uri Url
        {
            get => m_url;
            set { m_url = value; m_store = null; }
        }

        internal FolderStore Store
        {
            get
            {
                if (m_url == null)
                {
                    throw new ServiceLocalException("The Url property on the ExchangeService object must be set.");
                }
                // In this stub, any Url that is not a file: URI fails here before anything else
                // happens. The EWS Managed API instead sends SOAP requests over HTTP to the Url.
                if (!m_url.IsFile)
                {
                    throw new ServiceRequestException($"The request failed. {m_url} is not served: this EWS stand-in serves only local folders (file: URLs).");
                }
                return m_store ?? (m_store = new FolderStore(m_url.LocalPath));
            }
        }

        public FindFoldersResults FindFolders(WellKnownFolderName parentFolderName, FolderView view) => Store.FindFolders(this, new FolderId(parentFolderName), view);
        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view) => Store.FindFolders(this, parentFolderId, view);

        /// <summary>
        /// The property set is ignored in this stub, and each change carries the folder as the
        /// store builds it. EWS returns the properties the set asks for.
        /// </summary>
        public ChangeCollection<FolderChange> SyncFolderHierarchy(PropertySet propertySet, string syncState) => Store.SyncFolderHierarchy(this, syncState);

        /// <summary>
        /// The property set and syncScope are ignored in this stub. In EWS, the scope decides
        /// whether folder-associated items are included.
        /// </summary>
        public ChangeCollection<ItemChange> SyncFolderItems(FolderId syncFolderId, PropertySet propertySet, IEnumerable<ItemId> ignoredItemIds,
            int maxChangesReturned, SyncFolderItemsScope syncScope, string syncState)
            => Store.SyncFolderItems(this, syncFolderId, ignoredItemIds, maxChangesReturned, syncState);

        public ServiceResponseCollection<ServiceResponse> LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
        {
            var result = new ServiceResponseCollection<ServiceResponse>();
            foreach (var item in items)
            {
                try
                {
                    item.Load(propertySet);
                    result.m_responses.Add(new ServiceResponse(ServiceError.NoError, null));
                }
                catch (ServiceResponseException e)
                {
                    result.m_responses.Add(e.Response);
                }
            }
            return result;
        }

        public ExpandGroupResults ExpandGroup(string smtpAddress) => Store.ExpandGroup(this, smtpAddress);

        /// <summary>
        /// The search location and returnContactDetails are ignored in this stub. EWS uses them to
        /// choose where to search and whether contact details come back.
        /// </summary>
        public NameResolutionCollection ResolveName(string nameToResolve, ResolveNameSearchLocation searchScope, bool returnContactDetails)
            => Store.ResolveName(this, nameToResolve);

        public RuleCollection GetInboxRules(string mailboxSmtpAddress) => Store.GetInboxRules(this, mailboxSmtpAddress);

        public OofSettings GetUserOofSettings(string smtpAddress) => Store.GetUserOofSettings(this, smtpAddress);

        /// <summary>
        /// The time window and the requested data are ignored in this stub, and each answer carries
        /// only working hours. EWS returns free/busy events and suggestions as requested.
        /// </summary>
        public GetUserAvailabilityResults GetUserAvailability(IEnumerable<AttendeeInfo> attendees, TimeWindow timeWindow, AvailabilityData requestedData)
            => Store.GetUserAvailability(this, attendees.ToList());
    }
}
