/*
 * Converts an Exchange task item into iCalendar VTODO text, and supplies the property set that has
 * to be loaded from the server for that conversion. GetPropertySet names the task fields to fetch.
 * SkipItem lets callers drop tasks the converter cannot express. GetItemBody then builds the
 * calendar text line by line, using small helpers that emit a property only when its condition
 * holds. The recurrence helpers together produce the RRULE value, and the attachment helper loads
 * each attachment's data while the body is being built.
 */
using Zaltavex.ExchangeMigratorDefs.Utils;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers.Base;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Protocols;
using Zaltavex.ExchangeMigratorLib.Utils;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers
{
	public class TaskWrapper: ItemWrapper
	{
		/// <summary>
		/// The task is stored in the base class fields, and its service is taken from the item at
		/// construction.
		/// </summary>
		public TaskWrapper(IItem task) : base(task, "TaskWrapper")
		{
		}

		/// <summary>
		/// skips this item because of unsupported recurrence pattern - Regeneration
		/// </summary>
		/// <param name="statusMsg"></param>
		/// <returns></returns>
		public override bool SkipItem(out string statusMsg)
		{
			// Items that are not ITask are never skipped here; the base class's versit check is
			// not consulted.
			var task = m_item as ITask;
			if (task != null)
			{
				if (task.Recurrence != null)
				{
					// This repeats the check in GetItemBody, so a caller that honours SkipItem
					// never reaches the exception thrown there.
					if (task.Recurrence.RecurrenceType == RecurrenceType.Regeneration)
					{
						statusMsg = "Regeneration recurrence patterns are unsupported";
						return true;
					}
				}
			}
			statusMsg = string.Empty;
			return false;
		}

		public override string GetItemBody()
		{
			// Check if conversion is possible
			var task = m_item as ITask;
			if (task == null)
			{
				throw new Exception($"Invalid item type. Required is {nameof(ITask)} item");
			}

			if (task.Recurrence != null)
			{
				if (task.Recurrence.RecurrenceType == RecurrenceType.Regeneration)
				{
					throw new Exception("Regeneration recurrence patterns are unsupported");
				}
			}
			var categoriesStr = string.Join(",", task.Categories.ToString());
			// Properties are appended in a fixed order between the VCALENDAR/VTODO and END lines,
			// and every line ends with CRLF.
			var ret = "BEGIN:VCALENDAR\r\n";
			ret += "VERSION:2.0\r\n";
			ret += "PRODID:-//ZaltaVex//" + ProductUtils.GetProductName() + "//EN\r\n";
			ret += "BEGIN:VTODO\r\n";

			ret += OptionallyAddProperty("CATEGORIES", () => !string.IsNullOrEmpty(categoriesStr), () => categoriesStr);
			ret += OptionallyAddProperty("DESCRIPTION", () => !string.IsNullOrEmpty(task.TextBody), () => task.TextBody);
			ret += VObject.FoldLine("SUMMARY:" + VObject.EscapeText(task.Subject)) + "\r\n";
			ret += "UID:" + task.Id + "\r\n";
			ret += "ORGANIZER:" + task.Owner + "\r\n";

			// Values are passed as lambdas so the nullable casts run only after the condition has
			// confirmed a value. Start and due are written as date-only values, e.g. 2024-03-05
			// gives 20240305.
			ret += OptionallyAddProperty("DTSTART;VALUE=DATE", () => task.StartDate != null, () => ((DateTime)task.StartDate).ToString("yyyyMMdd"));
			ret += OptionallyAddProperty("DUE;VALUE=DATE", () => task.DueDate != null, () => ((DateTime)task.DueDate).ToString("yyyyMMdd"));

			// COMPLETED needs both the complete flag and a completion date; PERCENT-COMPLETE below
			// is always written, rounded to a whole number.
			ret += OptionallyAddProperty("COMPLETED", () => task.IsComplete && task.CompleteDate != null, () => ProtocolUtils.GetVersitDateZulu((DateTime)task.CompleteDate));
			ret += $"PERCENT-COMPLETE:{task.PercentComplete:0}\r\n";

			ret += OptionallyAddProperty("CREATED", () => task.DateTimeCreated != null, () => ProtocolUtils.GetVersitDateZulu((DateTime)task.DateTimeCreated));
			ret += OptionallyAddProperty("LAST-MODIFIED", () => task.LastModifiedTime != null, () => ProtocolUtils.GetVersitDateZulu((DateTime)task.LastModifiedTime));
			// DTSTAMP reuses the last-modified time, so it is emitted exactly when LAST-MODIFIED
			// is.
			ret += OptionallyAddProperty("DTSTAMP", () => task.LastModifiedTime != null, () => ProtocolUtils.GetVersitDateZulu((DateTime)task.LastModifiedTime));

			ret += "PRIORITY:" + GetPriority(task.Importance) + "\r\n";
			ret += $"SEQUENCE:{task.ChangeCount}\r\n";
			ret += "CLASS:" + GetClass(task.Sensitivity) + "\r\n";
			ret += OptionallyAddProperty("STATUS", () => task.Status != null, () => GetStatus());

			ret += $"TRANSP:OPAQUE\r\n";

			// GetRRule throws for recurrence types GetFreq does not map, which makes the whole
			// body fail.
			ret += OptionallyAddProperty("RRULE", () => task.IsRecurring && task.Recurrence != null, () => GetRRule(task.Recurrence));

			// Each attachment becomes one ATTACH line, and its data is loaded at that moment.
			ret += OptionallyAddMultiProperty<IAttachment>(() => task.HasAttachments && task.Attachments != null, AttachmentProperty, task.Attachments);

			// The attendee list is gated on DisplayCc being non-empty, yet the ATTENDEE lines are
			// taken from Contacts.
			ret += OptionallyAddMultiProperty(() => !string.IsNullOrEmpty(task.DisplayCc) && task.Contacts != null, AttendeeProperty, task.Contacts);

			// The VALARM block comes back without a trailing CRLF, and
			// OptionallyAddStructuredProperty appends it.
			ret += OptionallyAddStructuredProperty(() => task.ReminderDueBy != null, () => GetVAlarm((DateTime)task.ReminderDueBy));

			ret += "END:VTODO\r\n";
			ret += "END:VCALENDAR\r\n";
			return ret;
		}

		/// <summary>
		/// Static methods cannot be overridden, so callers must call TaskWrapper.GetPropertySet
		/// explicitly to get the task fields.
		/// </summary>
		public static new PropertySet GetPropertySet()
		{
			PropertySet propertySet = ItemWrapper.GetPropertySet();
			// MimeContent is removed from the base set because the task body is generated from the
			// individual fields listed here.
			propertySet.Remove(ItemSchema.MimeContent);
			propertySet.Add(TaskSchema.ActualWork);
			propertySet.Add(ItemSchema.AllowedResponseActions);
			propertySet.Add(TaskSchema.AssignedTime);
			propertySet.Add(TaskSchema.BillingInformation);
			propertySet.Add(TaskSchema.Companies);
			propertySet.Add(TaskSchema.CompleteDate);
			propertySet.Add(TaskSchema.Contacts);
			propertySet.Add(ItemSchema.Culture);
			propertySet.Add(TaskSchema.DelegationState);
			propertySet.Add(TaskSchema.Delegator);
			propertySet.Add(ItemSchema.DisplayCc);
			propertySet.Add(ItemSchema.DisplayTo);
			propertySet.Add(TaskSchema.DueDate);
			propertySet.Add(ItemSchema.EffectiveRights);
			propertySet.Add(TaskSchema.ChangeCount);
			propertySet.Add(TaskSchema.IsComplete);
			propertySet.Add(TaskSchema.IsRecurring);
			propertySet.Add(TaskSchema.IsTeamTask);
			propertySet.Add(TaskSchema.Mileage);
			propertySet.Add(TaskSchema.Mode);
			propertySet.Add(TaskSchema.Owner);
			propertySet.Add(ItemSchema.ParentFolderId);
			propertySet.Add(TaskSchema.PercentComplete);
			propertySet.Add(TaskSchema.Recurrence);
			propertySet.Add(ItemSchema.IsReminderSet);
			propertySet.Add(ItemSchema.ReminderDueBy);
			propertySet.Add(ItemSchema.ReminderMinutesBeforeStart);
			propertySet.Add(ItemSchema.Sensitivity);
			propertySet.Add(TaskSchema.StartDate);
			propertySet.Add(TaskSchema.Status);
			propertySet.Add(TaskSchema.StatusDescription);
			propertySet.Add(TaskSchema.TotalWork);
			propertySet.Add(ItemSchema.Body);
			// ConversationId is requested only from servers at Exchange 2010 SP1 or later.
			if (MigratorSettings.Instance.ExchangeServerVersion >= ExchangeVersion.Exchange2010_SP1)
			{
				propertySet.Add(ItemSchema.ConversationId);
			}

			return propertySet;
		}

		/// <summary>
		/// Reads the status from the wrapped item. The caller invokes it only when Status is
		/// non-null, and the throw guards any other caller.
		/// </summary>
		private string GetStatus()
		{
			if (!((ITask)m_item).Status.HasValue)
			{
				throw new Exception("Status not provided");
			}

			switch (((ITask)m_item).Status.Value)
			{
				case TaskStatus.NotStarted:
					return "NEEDS-ACTION";
				case TaskStatus.InProgress:
					return "IN-PROCESS";
				case TaskStatus.Completed:
					return "COMPLETED";
				// Both waiting and deferred states are collapsed onto the nearest of the three
				// iCalendar values used here.
				case TaskStatus.WaitingOnOthers:
					return "IN-PROCESS";
				case TaskStatus.Deferred:
					return "NEEDS-ACTION";
				default:
					throw new NotImplementedException($"Unknown task status: {((ITask)m_item).Status.Value}");
			}
		}

		/// <summary>
		/// Returns one folded, CRLF-terminated "NAME:value" line, or an empty string so the caller
		/// can append it unconditionally.
		/// </summary>
		private string OptionallyAddProperty(string name, Func<bool> condition, Func<string> valueGet)
		{
			if (!condition())
			{
				return string.Empty;
			}

			return VObject.FoldLine($"{name}:{valueGet()}") + "\r\n";
		}

		/// <summary>
		/// Writes one line per element, exactly as the getter formats it and without folding; an
		/// empty collection yields an empty string.
		/// </summary>
		private string OptionallyAddMultiProperty<ElementType>(Func<bool> condition, Func<ElementType, string> elementValueGetter, IEnumerable<ElementType> elementCollection)
		{
			if (!condition())
			{
				return string.Empty;
			}

			var ret = string.Empty;
			foreach (var element in elementCollection)
			{
				ret += $"{elementValueGetter(element)}\r\n";
			}
			return ret;
		}

		private string OptionallyAddStructuredProperty(Func<bool> condition, Func<string> elementValueGetter)
		{
			if (!condition())
			{
				return string.Empty;
			}

			return $"{elementValueGetter()}\r\n";
		}

		/// <summary>
		/// Maps importance to the iCalendar PRIORITY number; an importance value not listed throws
		/// and aborts the body.
		/// </summary>
		private string GetPriority(Importance importance)
		{
			switch (importance)
			{
				case Importance.High:
					return "1";
				case Importance.Normal:
					return "0";
				case Importance.Low:
					return "9";
				default:
					throw new NotImplementedException($"{importance} importance not implemented");
			}
		}

		/// <summary>
		/// Personal and Private both become PRIVATE; Normal and any unlisted value fall through to
		/// PUBLIC.
		/// </summary>
		private string GetClass(Sensitivity sensitivity)
		{
			switch (sensitivity)
			{
				case Sensitivity.Personal:
				case Sensitivity.Private:
					return "PRIVATE";
				case Sensitivity.Confidential:
					return "CONFIDENTIAL";
				case Sensitivity.Normal:
				default:
					return "PUBLIC";
			}
		}

		/// <summary>
		/// Relative and absolute monthly or yearly patterns share a FREQ; their BY parts are told
		/// apart in GetByRulePart.
		/// </summary>
		private string GetFreq(RecurrenceType type)
		{
			switch (type)
			{
				case RecurrenceType.Daily:
					return "DAILY";
				case RecurrenceType.Monthly:
				case RecurrenceType.RelativeMonthly:
					return "MONTHLY";
				case RecurrenceType.Weekly:
					return "WEEKLY";
				case RecurrenceType.Yearly:
				case RecurrenceType.RelativeYearly:
					return "YEARLY";
				default:
					throw new Exception($"Recurrence type {type} not supported");
			}
		}

		private string GetIntervalRulePart(IRecurrence recurrence)
		{
			if (!recurrence.IsInterval)
			{
				return string.Empty;
			}

			return $";INTERVAL={recurrence.Interval}";
		}

		/// <summary>
		/// UNTIL takes precedence over COUNT. An end date gives UNTIL, an occurrence count without
		/// a date gives COUNT, and no end gives nothing.
		/// </summary>
		private string GetUntilRulePart(IRecurrence recurrence)
		{
			if (!recurrence.HasEnd || recurrence.EndDate == null)
			{
				return recurrence.HasEnd && recurrence.NumberOfOccurrences != null ? ";COUNT=" + recurrence.NumberOfOccurrences : string.Empty;
			}

			return ";UNTIL=" + ProtocolUtils.GetVersitDateZulu((DateTime)recurrence.EndDate);
		}

		private string GetByDayPart(DayOfTheWeek dotw)
		{
			switch (dotw)
			{
				case DayOfTheWeek.Monday:
					return "MO";
				case DayOfTheWeek.Tuesday:
					return "TU";
				case DayOfTheWeek.Wednesday:
					return "WE";
				case DayOfTheWeek.Thursday:
					return "TH";
				case DayOfTheWeek.Friday:
					return "FR";
				case DayOfTheWeek.Saturday:
					return "SA";
				case DayOfTheWeek.Sunday:
					return "SU";
				case DayOfTheWeek.Weekday:
					return "MO,TU,WE,TH,FR";
				case DayOfTheWeek.WeekendDay:
					return "SA,SU";
				case DayOfTheWeek.Day:
					return "MO,TU,WE,TH,FR,SA,SU";
				default:
					throw new Exception($"{dotw} is not supported in BYDAY part");
			}
		}

		/// <summary>
		/// Only relative yearly patterns get a BYDAY part here, built from their single day-of-week
		/// value.
		/// </summary>
		private string GetByDayPart(IRecurrence recurrence)
		{
			switch (recurrence.RecurrenceType)
			{
				case RecurrenceType.RelativeYearly:
					{
						return ";BYDAY=" + GetByDayPart(recurrence.DayOfTheWeek);
					}
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Each day is prefixed with a comma, e.g. Monday and Wednesday give ",MO,WE", and the
		/// caller trims the leading comma.
		/// </summary>
		private string GetByDayPart(IEnumerable<DayOfTheWeek> daysofTheWeek)
		{
			var ret = string.Empty;
			foreach (var dotw in daysofTheWeek)
			{
				ret += $",{GetByDayPart(dotw)}";
			}
			return ret;
		}

		private string GetByRulePart(IRecurrence recurrence)
		{
			switch (recurrence.RecurrenceType)
			{
				case RecurrenceType.RelativeYearly:
					{
						// Relative yearly combines month, weekday and position; the "third
						// Tuesday" of a month gives ";BYDAY=TU;BYSETPOS=3" after the BYMONTH part.
						return $";BYMONTH={(int)recurrence.Month}{GetByDayPart(recurrence)};BYSETPOS={GetSetPos(recurrence.DayOfTheWeekIndex)}";
					}
				case RecurrenceType.Monthly:
					{
						return $";BYMONTHDAY={recurrence.DayOfMonth}";
					}
				case RecurrenceType.RelativeMonthly:
					{
						// BYSETPOS selects among the days named in BYDAY, so "last weekday"
						// becomes BYDAY=MO,TU,WE,TH,FR;BYSETPOS=-1.
						return $";BYDAY={GetByDayPart(recurrence.DayOfTheWeek)};BYSETPOS={GetSetPos(recurrence.DayOfTheWeekIndex)}";
					}
				case RecurrenceType.Weekly:
					{
						return ";BYDAY=" + GetByDayPart(recurrence.DaysOfTheWeek).TrimStart(',');
					}
				default:
					return string.Empty;

			}
		}

		/// <summary>
		/// Last maps to -1, and the other indexes map to their zero-based enum position plus one,
		/// so Second gives 2.
		/// </summary>
		private static int GetSetPos(DayOfTheWeekIndex index) => index == DayOfTheWeekIndex.Last ? -1 : (int)index + 1;

		/// <summary>
		/// Every two weeks on Monday and Wednesday for 10 occurrences gives
		/// FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE;COUNT=10.
		/// </summary>
		private string GetRRule(IRecurrence recurrence)
		{
			return "FREQ=" + GetFreq(recurrence.RecurrenceType) + GetIntervalRulePart(recurrence) + GetByRulePart(recurrence) + GetUntilRulePart(recurrence);
		}

		/// <summary>
		/// Produces a display alarm whose trigger is the absolute reminder time, formatted by
		/// GetVersitDateZulu.
		/// </summary>
		private string GetVAlarm(DateTime reminder)
		{
			return "BEGIN:VALARM\r\nACTION:DISPLAY\r\nTRIGGER;VALUE=DATE-TIME:" + ProtocolUtils.GetVersitDateZulu(reminder) + "\r\nEND:VALARM";
		}

		/// <summary>
		/// Loads the full attachment first so that Name, MediaType and Base64Body are populated,
		/// then inlines the data as one unfolded binary line.
		/// </summary>
		private string AttachmentProperty(IAttachment attachment)
		{
			//Complete full data
			attachment.Load();
			// Append attachment
			return "ATTACH;X-FILENAME=" + attachment.Name + ";FMTTYPE=" + attachment.MediaType + ";ENCODING=BASE64;VALUE=BINARY:" + attachment.Base64Body;
		}

		private string AttendeeProperty(string contact)
		{
			return "ATTENDEE;ROLE=REQ-PARTICIPANT:mailto:" + contact;
		}
	}
}
