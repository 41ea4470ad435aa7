/*
 * Wraps an Exchange Web Services appointment, fetches an extended set of calendar properties from
 * the server, and serializes the result into an ApplicationData XML fragment through EasWriter.
 * The constructor registers the properties in the inherited property set. Load fetches them, then
 * binds and loads every modified occurrence of a recurring series as a separate appointment.
 * GetEas then hands the writer to AppendAppointment, which writes the series and nests each
 * modified or deleted occurrence as an Exception element. Every property getter turns a
 * ServiceObjectPropertyException into null, so unloaded or unsupported properties are skipped
 * instead of stopping serialization.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Zaltavex.ExchangeMigratorLib.Eas;
using Zaltavex.ExchangeMigratorLib.Enums;
using Zaltavex.ExchangeMigratorLib.Items.Enums;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers.Base;
using Zaltavex.ExchangeMigratorLib.Items.Recurrence;
using Zaltavex.ExchangeMigratorLib.MigrationCore.Components.Helpers;
using Zaltavex.ExchangeMigratorLib.Protocols;
using Microsoft.Exchange.WebServices.Data;
using MigratorDefinition.Objects.Base;
using ServiceReference;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers
{
	/// <summary>
	/// An appointment wrapper is meant to be used in three steps: construct it, call Load, then
	/// call GetEas. If GetEas runs without a successful Load, it only sees whatever the wrapped
	/// appointment already held, and m_exceptions stays empty.
	/// </summary>
	public class AppointmentWrapper : ItemWrapper
	{
		/// <summary>
		/// Holds modified occurrences of a recurring master. FindExceptions fills this list during
		/// Load, binding each occurrence and loading it with the same property set as the master.
		/// Only AppendAppointment reads it, when writing the top-level appointment.
		/// </summary>
		private readonly List<Appointment> m_exceptions = new List<Appointment>();

		/// <summary>
		/// The base constructor runs first, so the inherited property set and version already exist
		/// when AddProperties adds the appointment-specific properties to them.
		/// </summary>
		public AppointmentWrapper(Appointment appointment) : base(appointment, LoadAttachments.Attachments, "AppointmentWrapper")
		{
			// Replaces the logger set up by the base class with one tagged for this wrapper, so
			// the warnings and errors below carry this class's tag.
			m_log = new MigrationCore.Singletons.Logger.Helper("AppointmentWrapper");
			m_appointment = appointment;
			// The only step here is registering properties; nothing is fetched from the server
			// until Load is called.
			AddProperties();
		}

		/// <summary>
		/// All getters below share one pattern. Reading a property that was not loaded, or that the
		/// server version does not offer, makes the EWS Managed API throw
		/// ServiceObjectPropertyException. The getter returns null instead, and AppendAppointment
		/// relies on that null to leave the element out.
		/// </summary>
		public int? AdjacentMeetingCount
		{
			get
			{
				try
				{
					return m_appointment.AdjacentMeetingCount;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public ItemCollection<Appointment> AdjacentMeetings
		{
			get
			{
				try
				{
					return m_appointment.AdjacentMeetings;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public ResponseActions? AllowedResponseActions
		{
			get
			{
				try
				{
					return m_appointment.AllowedResponseActions;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public bool? AllowNewTimeProposal
		{
			get
			{
				try
				{
					return m_appointment.AllowNewTimeProposal;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public DateTime? AppointmentReplyTime
		{
			get
			{
				try
				{
					return m_appointment.AppointmentReplyTime;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public int? AppointmentSequenceNumber
		{
			get
			{
				try
				{
					return m_appointment.AppointmentSequenceNumber;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public int? AppointmentState
		{
			get
			{
				try
				{
					return m_appointment.AppointmentState;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public AppointmentType? CurrentAppointmentType
		{
			get
			{
				try
				{
					return m_appointment.AppointmentType;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public int? ConferenceType
		{
			get
			{
				try
				{
					return m_appointment.ConferenceType;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public int? ConflictingMeetingCount
		{
			get
			{
				try
				{
					return m_appointment.ConflictingMeetingCount;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		/// <summary>
		/// This reads the ConflictingMeetings collection of the wrapped appointment, and the result
		/// is null when that collection was not loaded.
		/// </summary>
		public ItemCollection<Appointment> ConflictingMeeting
		{
			get
			{
				try
				{
					return m_appointment.ConflictingMeetings;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public ConversationId ConversationId
		{
			get
			{
				try
				{
					return m_appointment.ConversationId;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public string Culture
		{
			get
			{
				try
				{
					return m_appointment.Culture;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		/// <summary>
		/// AppendAppointment turns each entry here into an Exception element marked as deleted. A
		/// null or empty collection adds no deleted entries.
		/// </summary>
		public DeletedOccurrenceInfoCollection DeletedOccurrences
		{
			get
			{
				try
				{
					return m_appointment.DeletedOccurrences;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public string DisplayCc
		{
			get
			{
				try
				{
					return m_appointment.DisplayCc;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public string DisplayTo
		{
			get
			{
				try
				{
					return m_appointment.DisplayTo;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public TimeSpan? Duration
		{
			get
			{
				try
				{
					return m_appointment.Duration;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public EffectiveRights? EffectiveRights
		{
			get
			{
				try
				{
					return m_appointment.EffectiveRights;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public DateTime? End
		{
			get
			{
				try
				{
					return m_appointment.End;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		/// <summary>
		/// AddProperties only requests this time zone for the Exchange versions it lists, so on
		/// other versions this getter returns null.
		/// </summary>
		public TimeZoneInfo EndTimeZone
		{
			get
			{
				try
				{
					return m_appointment.EndTimeZone;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public OccurrenceInfo FirstOccurrence
		{
			get
			{
				try
				{
					return m_appointment.FirstOccurrence;
				}
				catch (ServiceObjectPropertyException)
				{ 					
					return null;
				}
			}
		}


		public DateTime? ICalDateTimeStamp
		{
			get
			{
				try
				{
					return m_appointment.ICalDateTimeStamp;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public DateTime? ICalRecurrenceId
		{
			get
			{
				try
				{
					return m_appointment.ICalRecurrenceId;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public string ICalUid
		{
			get
			{
				try
				{
					return m_appointment.ICalUid;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		/// <summary>
		/// The item id comes from the wrapped appointment. It returns null only if reading it
		/// throws the property exception.
		/// </summary>
		public ItemId Id
		{
			get
			{
				try
				{
					return m_appointment.Id;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public bool? IsAllDayEvent
		{
			get
			{
				try
				{
					return m_appointment.IsAllDayEvent;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public bool? IsAssociated
		{
			get
			{
				try
				{
					return m_appointment.IsAssociated;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public bool? IsAttachment
		{
			get
			{
				try
				{
					return m_appointment.IsAttachment;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public bool? IsCancelled
		{
			get
			{
				try
				{
					return m_appointment.IsCancelled;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public bool? IsDirty
		{
			get
			{
				try
				{
					return m_appointment.IsDirty;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public bool? IsFromMe
		{
			get
			{
				try
				{
					return m_appointment.IsFromMe;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public bool? IsMeeting
		{
			get
			{
				try
				{
					return m_appointment.IsMeeting;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public bool? IsNew
		{
			get
			{
				try
				{
					return m_appointment.IsNew;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public bool? IsOnlineMeeting
		{
			get
			{
				try
				{
					return m_appointment.IsOnlineMeeting;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public bool? IsRecurring
		{
			get
			{
				try
				{
					return m_appointment.IsRecurring;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public bool? IsResponseRequested
		{
			get
			{
				try
				{
					return m_appointment.IsResponseRequested;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public bool? IsSubmitted
		{
			get
			{
				try
				{
					return m_appointment.IsSubmitted;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public string ItemClass
		{
			get
			{
				try
				{
					return m_appointment.ItemClass;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public OccurrenceInfo LastOccurrence
		{
			get
			{
				try
				{
					return m_appointment.LastOccurrence;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		/// <summary>
		/// ShowAs reads the legacy free/busy status. AppendAppointment writes it twice: once as its
		/// enum name, and once as a numeric BusyStatus.
		/// </summary>
		public LegacyFreeBusyStatus? ShowAs
		{
			get
			{
				try
				{
					return m_appointment.LegacyFreeBusyStatus;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public string Location
		{
			get
			{
				try
				{
					return m_appointment.Location;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public bool? MeetingRequestWasSent
		{
			get
			{
				try
				{
					return m_appointment.MeetingRequestWasSent;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public string MeetingWorkspaceUrl
		{
			get
			{
				try
				{
					return m_appointment.MeetingWorkspaceUrl;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		/// <summary>
		/// FindExceptions does not go through this getter. It reads the same collection straight
		/// from the wrapped appointment, so a missing collection throws there and Load catches the
		/// exception.
		/// </summary>
		public OccurrenceInfoCollection ModifiedOccurrences
		{
			get
			{
				try
				{
					return m_appointment.ModifiedOccurrences;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public MeetingResponseType? MyResponseType
		{
			get
			{
				try
				{
					return m_appointment.MyResponseType;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public string NetShowUrl
		{
			get
			{
				try
				{
					return m_appointment.NetShowUrl;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public AttendeeCollection OptionalAttendees
		{
			get
			{
				try
				{
					return m_appointment.OptionalAttendees;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public EmailAddress Organizer
		{
			get
			{
				try
				{
					return m_appointment.Organizer;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public DateTime? OriginalStart
		{
			get
			{
				try
				{
					return m_appointment.OriginalStart;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public FolderId ParentFolderId
		{
			get
			{
				try
				{
					return m_appointment.ParentFolderId;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		/// <summary>
		/// A null recurrence means the item has no series pattern. AppendAppointment then logs a
		/// warning and writes neither the recurrence nor IsRecurring.
		/// </summary>
		public Microsoft.Exchange.WebServices.Data.Recurrence Recurrence
		{
			get
			{
				try
				{
					return m_appointment.Recurrence;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public DateTime? ReminderDueBy
		{
			get
			{
				try
				{
					return m_appointment.ReminderDueBy;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public int? ReminderMinutesBeforeStart
		{
			get
			{
				try
				{
					return m_appointment.ReminderMinutesBeforeStart;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public AttendeeCollection RequiredAttendees
		{
			get
			{
				try
				{
					return m_appointment.RequiredAttendees;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public AttendeeCollection Resources
		{
			get
			{
				try
				{
					return m_appointment.Resources;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		public DateTime? Start
		{
			get
			{
				try
				{
					return m_appointment.Start;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		/// <summary>
		/// Like EndTimeZone, this time zone is only requested for the Exchange versions listed in
		/// AddProperties.
		/// </summary>
		public TimeZoneInfo StartTimeZone
		{
			get
			{
				try
				{
					return m_appointment.StartTimeZone;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public string TimeZone
		{
			get
			{
				try
				{
					return m_appointment.TimeZone;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}


		public string When
		{
			get
			{
				try
				{
					return m_appointment.When;
				}
				catch (ServiceObjectPropertyException)
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Fetches the registered properties, then collects the modified occurrences. If anything
		/// throws in either step, the error is logged and the wrapper is marked as not loaded
		/// instead of the exception reaching the caller.
		/// </summary>
		public override void Load()
		{
			try
			{
				// This must come before FindExceptions, because that method needs
				// ModifiedOccurrences, which only this load brings in.
				m_appointment.Load(m_propSetToLoad);
				// If one occurrence fails to bind, m_exceptions keeps the occurrences that were
				// already added before the failure, even though the item is then marked as not
				// loaded.
				FindExceptions();
				m_isLoaded = true;
			}
			catch (Exception e)
			{
				// Only the exception message is logged; the item itself is not identified in this
				// log line.
				m_log.WriteLog(LogLevel.ERROR, e.Message);
				m_isLoaded = false;
			}
		}

		/// <summary>
		/// Produces the whole serialized item. It writes a single ApplicationData element and fills
		/// it through AppendAppointment, passing false so the Exceptions block is considered.
		/// </summary>
		public override string GetEas()
		{
			var writer = new EasWriter("");
			writer.OpenElement("ApplicationData");
			AppendAppointment(false, writer);
			writer.CloseElement();

			return writer.ToString();
		}

		/// <summary>
		/// Writes the fields of one appointment into the element the writer currently has open.
		/// With isException false, it also writes an Exceptions block built from m_exceptions and
		/// DeletedOccurrences. With true, it writes the IsDeleted and ExceptionStartTime fields
		/// that describe an occurrence instead. The nested calls always pass true, so exceptions
		/// are never nested more than one level deep.
		/// </summary>
		private void AppendAppointment(bool isException, EasWriter writer)
		{
			// Each optional value is written only when its getter produced a value. An unloaded
			// property therefore leaves its element out of the output rather than writing a
			// default.
			if (Start.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetVersitDateZulu(Start.Value), "Start");
			if (End.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetVersitDateZulu(End.Value), "End");
			writer.WriteStringValue(Subject, "Subject");
			if (IsAllDayEvent.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetBool(IsAllDayEvent.Value), "AllDayEvent");

			// Sensitivity, Subject and the other values without a HasValue check come from the
			// inherited wrapper and are handed to the writer as they are.
			writer.WriteStringValue(ProtocolUtils.GetSensitivity(Sensitivity).ToString(), "Sensitivity");
			if (AllowNewTimeProposal.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetBool(AllowNewTimeProposal.Value), "AllowNewTimeProposal");
			if (AppointmentReplyTime.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetVersitDateZulu(AppointmentReplyTime.Value), "AppointmentReplyTime");
			if (AppointmentSequenceNumber.HasValue)
				writer.WriteStringValue(AppointmentSequenceNumber.Value.ToString(), "AppointmentSequenceNumber");
			if (AppointmentState.HasValue)
				writer.WriteStringValue(AppointmentState.Value.ToString(), "AppointmentState");
			// The appointment type is written as a number: Single is 0, RecurringMaster is 1,
			// Occurrence is 2, and Exception is 3. Any other type writes no AppointmentType
			// element.
			if (CurrentAppointmentType.HasValue)
			{
				switch (CurrentAppointmentType.Value)
				{
					case AppointmentType.Single:
						writer.WriteStringValue("0", "AppointmentType");
						break;
					case AppointmentType.RecurringMaster:
						writer.WriteStringValue("1", "AppointmentType");
						break;
					case AppointmentType.Occurrence:
						writer.WriteStringValue("2", "AppointmentType");
						break;
					case AppointmentType.Exception:
						writer.WriteStringValue("3", "AppointmentType");
						break;
				}
			}

			// Only the top-level appointment looks for exceptions. The nested wrappers for
			// modified occurrences are created without calling Load, so their own exception list
			// is always empty.
			if (!isException)
			{
				// The null-conditional comparison is false when DeletedOccurrences is null. For
				// example, with no modified occurrences and a null collection, no Exceptions
				// element is written at all.
				if (m_exceptions.Count > 0 || DeletedOccurrences?.Count > 0)
				{
					writer.OpenElement(string.Empty, "Exceptions");
					foreach (Appointment exception in m_exceptions)
					{
						// The occurrence was already bound and loaded in FindExceptions. The new
						// wrapper only provides the getters and the writing logic for it.
						var appointmentWrapper = new AppointmentWrapper(exception);
						writer.OpenElement(string.Empty, "Exception");
						appointmentWrapper.AppendAppointment(true, writer);
						writer.CloseElement();
					}
					// Deleted occurrences have no item of their own to load. Each one is written
					// from its original start time alone, marked with IsDeleted 1.
					if (DeletedOccurrences != null)
					{
						foreach (DeletedOccurrenceInfo deleted in DeletedOccurrences)
						{
							// This uses the same ExceptionStartTime element that modified
							// occurrences get from ICalRecurrenceId, so both kinds of exception
							// identify their slot in the series the same way.
							writer.OpenElement(string.Empty, "Exception");
							writer.WriteStringValue("1", "IsDeleted");
							writer.WriteStringValue(ProtocolUtils.GetVersitDateZulu(deleted.OriginalStart), "ExceptionStartTime");
							writer.CloseElement();
						}
					}
					writer.CloseElement();
				}
			}
			else
			{
				// For an occurrence, the cancelled flag becomes IsDeleted: 1 when the occurrence
				// is cancelled, 0 when it is not.
				if (IsCancelled.HasValue)
					writer.WriteStringValue(IsCancelled.Value ? "1" : "0", "IsDeleted");

				// The recurrence id gives the slot of the series that this modified occurrence
				// replaces.
				if (ICalRecurrenceId.HasValue)
					writer.WriteStringValue(ProtocolUtils.GetVersitDateZulu(ICalRecurrenceId.Value), "ExceptionStartTime");
			}

			// The Categories element is written every time, so an item without categories still
			// gets an empty element.
			writer.OpenElement(string.Empty, "Categories");
			writer.WriteStringList(Categories, "Category");
			writer.CloseElement();
			writer.WriteStringValue(Location, "Location");

			if (ConferenceType.HasValue)
				writer.WriteStringValue(ConferenceType.Value.ToString(), "ConferenceType");

			writer.WriteStringValue(Culture, "Culture");


			if (DateTimeCreated.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetVersitDateZulu(DateTimeCreated.Value), "DateTimeCreated");
			if (DateTimeReceived.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetVersitDateZulu(DateTimeReceived.Value), "DateTimeReceived");
			if (DateTimeSent.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetVersitDateZulu(DateTimeSent.Value), "DateTimeSent");
			writer.WriteBody(Body);
			writer.WriteStringValue(DisplayCc, "DisplayCc");
			writer.WriteStringValue(DisplayTo, "DisplayTo");
			// When there is no recurrence, IsRecurring is not written even if it has a value.
			// Every single, non-recurring appointment also logs this warning.
			if (Recurrence != null)
			{
				writer.SaveRecurrence(Recurrence);
				if (IsRecurring.HasValue)
					writer.WriteStringValue(ProtocolUtils.GetBool(IsRecurring.Value), "IsRecurring");
			}
			else
				m_log.WriteLog(LogLevel.WARN, "This event has no recurrence set");
			
			// Only the organizer's address is written; the organizer's display name is left out.
			if (Organizer !=null)
				writer.WriteStringValue(Organizer.Address, "OrganizerEmail");
			
			// Only required and optional attendees are passed here. The Attendees element is
			// opened even when both collections are null.
			SaveAttendees(writer, RequiredAttendees, OptionalAttendees);

			// TimeSpan.ToString gives the constant format, so a 90-minute meeting is written as
			// 01:30:00.
			if (Duration.HasValue)
				writer.WriteStringValue(Duration.Value.ToString(), "Duration");
			if (IsCancelled.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetBool(IsCancelled.Value), "IsCancelled");
			if (IsMeeting.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetBool(IsMeeting.Value), "IsMeeting");
			if (IsOnlineMeeting.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetBool(IsOnlineMeeting.Value), "IsOnlineMeeting");
			// This writes the enum name itself, for example "Busy". The numeric form is written
			// further down as BusyStatus.
			if (ShowAs.HasValue)
				writer.WriteStringValue(ShowAs.Value.ToString(), "LegacyFreeBusyStatus");
			if (MeetingRequestWasSent.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetBool(MeetingRequestWasSent.Value), "MeetingRequestWasSent");
			writer.WriteStringValue(MeetingWorkspaceUrl, "MeetingWorkspaceUrl");
			writer.WriteStringValue(NetShowUrl, "NetShowUrl");
			// Free is 0, Tentative is 1, Busy is 2, and OOF is 3. Any other status keeps the
			// LegacyFreeBusyStatus name written above but gets no BusyStatus element.
			if (ShowAs.HasValue)
			{
				switch (ShowAs.Value)
				{
					case LegacyFreeBusyStatus.Free:
						writer.WriteStringValue("0", "BusyStatus");
						break;
					case LegacyFreeBusyStatus.Tentative:
						writer.WriteStringValue("1", "BusyStatus");
						break;
					case LegacyFreeBusyStatus.Busy:
						writer.WriteStringValue("2", "BusyStatus");
						break;
					case LegacyFreeBusyStatus.OOF:
						writer.WriteStringValue("3", "BusyStatus");
						break;
				}
			}

			if (OriginalStart.HasValue)
				writer.WriteStringValue(ProtocolUtils.GetVersitDateZulu(OriginalStart.Value), "OriginalStart");

			// The reminder is written as a plain count of minutes, so a 15-minute reminder becomes
			// "15".
			if (ReminderMinutesBeforeStart.HasValue)
				writer.WriteStringValue(ReminderMinutesBeforeStart.Value.ToString(), "Reminder");

			// Unlike Location or Culture, When is written only when it holds text; a null or empty
			// value is left out.
			if (!string.IsNullOrEmpty(When))
				writer.WriteStringValue(When, "When");
		}

		/// <summary>
		/// For each modified occurrence, this binds it by its item id and loads it with the
		/// master's property set. That costs two server calls per occurrence, so a series with 3
		/// modified occurrences makes 3 Bind and 3 Load calls. Any failure is passed up to Load,
		/// which catches it.
		/// </summary>
		private void FindExceptions()
		{
			// A master with no modified occurrences, or an item that is not a recurring master,
			// leaves m_exceptions untouched.
			if (m_appointment.ModifiedOccurrences == null)
				return;

			foreach (OccurrenceInfo exception in m_appointment.ModifiedOccurrences)
			{
				// This binds through the inherited service instance.
				Appointment exceptionAppointment = Appointment.Bind(m_service, exception.ItemId);
				exceptionAppointment.Load(m_propSetToLoad);
				m_exceptions.Add(exceptionAppointment);
			}
		}

		/// <summary>
		/// Wraps every attendee in a single Attendees element. Required attendees are written with
		/// type 1 and optional attendees with type 2; a null collection is skipped.
		/// </summary>
		private void SaveAttendees(EasWriter writer, AttendeeCollection requiredAttendees, AttendeeCollection optionalAttendees)
		{
			writer.OpenElement(string.Empty, "Attendees");
			if (requiredAttendees != null)
				SaveAttendees(writer, requiredAttendees, "1");
			if (optionalAttendees != null)
				SaveAttendees(writer, optionalAttendees, "2");
			writer.CloseElement();
		}

		/// <summary>
		/// Writes one Attendee element per entry, holding name, address, type and, when the server
		/// reported it, a response status.
		/// </summary>
		private void SaveAttendees(EasWriter writer,AttendeeCollection attendees, string type)
		{
			foreach (Attendee attendee in attendees)
			{
				writer.OpenElement("Attendee");
				writer.WriteStringValue(attendee.Name, "Name");
				writer.WriteStringValue(attendee.Address, "Email");
				writer.WriteStringValue(type, "AttendeeType");

				// When no response type is known, no Status element is written at all.
				if (attendee.ResponseType.HasValue)
				{
					// The initial "1" also covers any response type that has no case below. Accept
					// and Organizer both map to 3, Tentative to 2, Decline to 4, and
					// NoResponseReceived and Unknown to 1.
					var response = "1";
					switch (attendee.ResponseType.Value)
					{
						case MeetingResponseType.Accept:
							response = "3";
							break;
						case MeetingResponseType.Decline:
							response = "4";
							break;
						case MeetingResponseType.NoResponseReceived:
							response = "1";
							break;
						case MeetingResponseType.Organizer:
							response = "3";
							break;
						case MeetingResponseType.Tentative:
							response = "2";
							break;
						case MeetingResponseType.Unknown:
							response = "1";
							break;
					}
					writer.WriteStringValue(response, "Status");
				}

				writer.CloseElement();
			}
		}

		/// <summary>
		/// Adds the appointment properties to the inherited property set that Load passes to the
		/// server. A getter above returns null for any property that is not in this list, for
		/// example Resources.
		/// </summary>
		private void AddProperties()
		{
			m_propSetToLoad.Add(AppointmentSchema.AdjacentMeetingCount);
			m_propSetToLoad.Add(AppointmentSchema.AdjacentMeetings);
			m_propSetToLoad.Add(ItemSchema.AllowedResponseActions);
			m_propSetToLoad.Add(AppointmentSchema.AllowNewTimeProposal);
			m_propSetToLoad.Add(AppointmentSchema.AppointmentReplyTime);
			m_propSetToLoad.Add(AppointmentSchema.AppointmentSequenceNumber);
			m_propSetToLoad.Add(AppointmentSchema.AppointmentState);
			m_propSetToLoad.Add(AppointmentSchema.AppointmentType);
			m_propSetToLoad.Add(AppointmentSchema.ConferenceType);
			m_propSetToLoad.Add(AppointmentSchema.ConflictingMeetingCount);
			m_propSetToLoad.Add(AppointmentSchema.ConflictingMeetings);
			m_propSetToLoad.Add(ItemSchema.Culture);
			m_propSetToLoad.Add(AppointmentSchema.DeletedOccurrences);
			m_propSetToLoad.Add(ItemSchema.DisplayCc);
			m_propSetToLoad.Add(ItemSchema.DisplayTo);
			m_propSetToLoad.Add(AppointmentSchema.Duration);
			m_propSetToLoad.Add(AppointmentSchema.End);
			m_propSetToLoad.Add(AppointmentSchema.FirstOccurrence);
			m_propSetToLoad.Add(AppointmentSchema.ICalDateTimeStamp);
			m_propSetToLoad.Add(AppointmentSchema.ICalRecurrenceId);
			m_propSetToLoad.Add(AppointmentSchema.ICalUid);
			m_propSetToLoad.Add(AppointmentSchema.IsAllDayEvent);
			m_propSetToLoad.Add(AppointmentSchema.IsCancelled);
			m_propSetToLoad.Add(AppointmentSchema.IsMeeting);
			m_propSetToLoad.Add(AppointmentSchema.IsOnlineMeeting);
			m_propSetToLoad.Add(AppointmentSchema.IsRecurring);
			m_propSetToLoad.Add(AppointmentSchema.LastOccurrence);
			m_propSetToLoad.Add(AppointmentSchema.LegacyFreeBusyStatus);
			m_propSetToLoad.Add(AppointmentSchema.MeetingRequestWasSent);
			m_propSetToLoad.Add(AppointmentSchema.MeetingWorkspaceUrl);
			m_propSetToLoad.Add(AppointmentSchema.ModifiedOccurrences);
			m_propSetToLoad.Add(AppointmentSchema.MyResponseType);
			m_propSetToLoad.Add(AppointmentSchema.NetShowUrl);
			m_propSetToLoad.Add(AppointmentSchema.OptionalAttendees);
			m_propSetToLoad.Add(AppointmentSchema.Organizer);
			m_propSetToLoad.Add(AppointmentSchema.OriginalStart);
			m_propSetToLoad.Add(AppointmentSchema.Recurrence);
			m_propSetToLoad.Add(ItemSchema.ReminderDueBy);
			m_propSetToLoad.Add(ItemSchema.ReminderMinutesBeforeStart);
			m_propSetToLoad.Add(AppointmentSchema.RequiredAttendees);
			m_propSetToLoad.Add(AppointmentSchema.Start);
			m_propSetToLoad.Add(AppointmentSchema.TimeZone);
			m_propSetToLoad.Add(AppointmentSchema.When);
			m_propSetToLoad.Add(ItemSchema.Categories);
			m_propSetToLoad.Add(AppointmentSchema.Location);
			// EndTimeZone and StartTimeZone are requested only for these four Exchange versions.
			// For any other version, the time zone getters return null.
			if (m_version == ExchangeVersion.Exchange2010 || m_version == ExchangeVersion.Exchange2010_SP1 || m_version == ExchangeVersion.Exchange2010_SP2 || m_version == ExchangeVersion.Exchange2013)
			{
				m_propSetToLoad.Add(AppointmentSchema.EndTimeZone);
				m_propSetToLoad.Add(AppointmentSchema.StartTimeZone);
			}
		}


		/// <summary>
		/// The wrapped EWS appointment. Every getter reads it, and it is the object that Load
		/// fills.
		/// </summary>
		private Appointment m_appointment;

		/// <summary>
		/// Each day is a distinct power of two, so days combine with bitwise OR; for example,
		/// Monday and Wednesday together give 2 | 8 = 10.
		/// </summary>
		[Flags]
		private enum QuasazoDayOfWeek
		{
			Sunday = 1,
			Monday = 2,
			Tuesday = 4,
			Wednesday = 8,
			Thursday = 16,
			Friday = 32,
			Saturday = 64
		}
	}

}
