/*
 * Wraps an EWS Item as IItem and reads each property through GetPropertyValue, so a property read
 * that throws yields the type's default instead of an exception. Create picks a wrapper subclass
 * from the item class and the runtime type. It chooses the older contact wrapper when the
 * configured server version is Exchange 2007 SP1 or earlier. Date properties are converted into
 * the impersonated user's time zone. That zone is fetched through an availability request and kept
 * in a static cache shared by all instances.
 */
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
	public class ExItem : IItem
	{
		/// <summary>
		/// Keyed by impersonated user id, so each user's zone is requested from the server at most
		/// once per process once it is found.
		/// </summary>
		static private readonly Dictionary<string, TimeZoneInfo> timeZoneCache = new Dictionary<string, TimeZoneInfo>();

		public string Id
		{
			get
			{
				return GetPropertyValue(() => m_item.Id.UniqueId);
			}
		}

		public string Subject
		{
			get
			{
				return GetPropertyValue(() => m_item.Subject);
			}
		}

		public string ItemClass
		{
			get 
			{
				return GetPropertyValue(() => m_item.ItemClass);
			}
		}

		public MimeContent MimeContent
		{
			get
			{
				return GetPropertyValue(() => m_item.MimeContent);
			}
		}

		public DateTime? DateTimeCreated
		{
			get
			{
				// A failed read gives null, which ApplyUserTz returns unchanged.
				return ApplyUserTz(GetPropertyValue(() => m_item.DateTimeCreated));
			}
		}

		public DateTime? DateTimeReceived
		{
			get
			{
				return ApplyUserTz(GetPropertyValue(() => m_item.DateTimeReceived));
			}
		}

		public bool IsDraft
		{
			get
			{
				return GetPropertyValue(() => m_item.IsDraft);
			}
		}

		public bool IsResend
		{
			get
			{
				return GetPropertyValue(() => m_item.IsResend);
			}
		}

		public long BodySize
		{
			get
			{
				// Returns the same value as TotalSize, which is the whole item size and not only
				// the body.
				return TotalSize;
			}
		}

		public long TotalSize
		{
			get
			{
				return GetPropertyValue(() => m_item.Size);
			}
		}


		public bool HasAttachments
		{
			get
			{
				return GetPropertyValue(() => m_item.HasAttachments);
			}
		}

		public IService Service
		{
			get
			{
				var service = GetPropertyValue(() => m_item.Service);
				// A new ExService wrapper is built on each read; a null or failed read stays null.
				return service == null ? null : new ExService(service);
			}
		}

		public IAttachmentCollection Attachments
		{
			get
			{
				var attachments = GetPropertyValue(() => m_item.Attachments);
				// A new collection wrapper is built on each read; a null or failed read stays
				// null.
				return attachments == null ? null : new ExAttachmentCollection(attachments);
			}
		}

		public ExItem(Item item)
		{
			this.m_item = item;
		}

		/// <summary>
		/// Catches every exception. A failing read then returns null for reference types, 0 for the
		/// sizes and false for the flags, the same as a real value of that kind.
		/// </summary>
		public static T GetPropertyValue<T>(Func<T> accessor)
		{
			try
			{
				return accessor();
			}
			catch (Exception)
			{
			}
			return default(T);
		}

		public static ExItem Create(Item item)
		{
			// Uses the enum order: Exchange2007_SP1 and every earlier version count as old.
			bool isOldExchange = MigratorSettings.Instance.ExchangeServerVersion <= ExchangeVersion.Exchange2007_SP1;
			switch (item.ItemClass)
			{	// contact
			    // The item class must match exactly, and an object whose runtime type does not fit
			    // its class gives null rather than an exception.
			    case "IPM.Contact":
			        if (item is Contact)
			        {
			            if (isOldExchange)
			            {
			                return new ExOldContact((Contact)item);
			            }
                        return new ExContact((Contact)item);
			        }
			        return null;

			    // contact group
			    case "IPM.DistList":
			        if (item is ContactGroup)
			        {
			            return new ExContactGroup((ContactGroup)item);
			        }
			        return null;

			    // task
			    case "IPM.Task":
			        if (item is Task)
			        {
			            return new ExTask((Task)item);
			        }
			        return null;

			    // appointment
			    case "IPM.Appointment":
			    // Appointments, posts and sticky notes share one wrapper, and this branch has no
			    // runtime type check.
			    case "IPM.Post":
			    case "IPM.StickyNote":
			        return new ExVersitItem(item);

			    // Any other item class gets the email wrapper, but only if the object is an
			    // EmailMessage; otherwise Create returns null.
			    default:
					if (item is EmailMessage)
					{
						return new ExEmailMessage((EmailMessage)item);
					}
					return null;
			}
		}

        #region Private
        protected readonly Microsoft.Exchange.WebServices.Data.Item m_item;

        protected Helper m_log = new Helper("ExItem");
        /// <summary>
        /// Null until the first date conversion. It stays null when the zone cannot be found, so
        /// the lookup is tried again on the next date read.
        /// </summary>
        protected TimeZoneInfo m_userTz = null;

        private void GetUserTz()
        {
            var service = m_item.Service;
            // Without an impersonated user there is no one to look up, so dates stay unconverted.
            if (service == null || service.ImpersonatedUserId == null)
            {
                m_log.WriteLog(LogLevel.WARN, "Cannot get user's TZ. Service is not initialized yet.");
                return;
            }

            if (timeZoneCache.ContainsKey(service.ImpersonatedUserId.Id))
            {
                m_userTz = timeZoneCache[service.ImpersonatedUserId.Id];
                m_log.WriteLog(LogLevel.DEBUG, "User " + service.ImpersonatedUserId.Id + " have " + m_userTz.StandardName + " timezone from cache");
                return;
            }

            var users = new AttendeeInfo[] { new AttendeeInfo(service.ImpersonatedUserId.Id, MeetingAttendeeType.Required, true) };
            // Asks for free/busy over the next day only to obtain the user's WorkingHours, whose
            // TimeZone is the value wanted.
            var availability = service.GetUserAvailability(users, new TimeWindow(DateTime.Now, DateTime.Now.AddDays(1)), AvailabilityData.FreeBusy);
            // Only a single attendee result that has working hours is accepted; otherwise nothing
            // is cached and the next date read repeats the request.
            if (availability.AttendeesAvailability.Count == 1 && availability.AttendeesAvailability[0].WorkingHours != null)
            {
                m_userTz = availability.AttendeesAvailability[0].WorkingHours.TimeZone;
                timeZoneCache.Add(service.ImpersonatedUserId.Id, m_userTz);
                m_log.WriteLog(LogLevel.DEBUG, "User " + service.ImpersonatedUserId.Id + " have " + m_userTz.StandardName + " timezone");
            }
            else
            {
                m_log.WriteLog(LogLevel.DEBUG, "Exchange didn't provide timezone for user " + service.ImpersonatedUserId.Id);
            }
        }

        private DateTime? ApplyUserTz(DateTime? dt)
        {
            if (!dt.HasValue)
            {
                return dt;
            }

            if (m_userTz == null)
            {
                GetUserTz();
                if (m_userTz == null)
                {
                    return dt;
                }
            }

            // ConvertTime reads dt.Kind. A Utc or Local value is shifted into the user's zone, so
            // 12:00 UTC becomes 13:00 for a UTC+1 zone; an Unspecified value is treated as local
            // time.
            var result = TimeZoneInfo.ConvertTime(dt.Value, m_userTz);
            m_log.WriteLog(LogLevel.TRACE, string.Format("DateTime converted from {0} to {1} using {2} timezone", dt, result, m_userTz.StandardName));

            return result;
        }

        #endregion
    }
}
