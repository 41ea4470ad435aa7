/*
 * Exposes an EWS task through the ITask interface, with each property reading one task field
 * through the inherited GetPropertyValue helper. A few members derive their values: ReminderDueBy
 * is null unless a reminder is set, EndDate is rebuilt from StartDate and DueDate, the ITask
 * recurrence is wrapped in ExRecurrence, and TextBody escapes the body text and wraps it in HTML
 * for configured server versions below Exchange2013.
 */
using System;
using Microsoft.Exchange.WebServices.Data;

using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Utils;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    public class ExTask : ExItem, ITask
    {
        private Task m_task;

        public ExTask(Task item) : base(item) => m_task = item;

        public StringList Categories => GetPropertyValue(() => m_task.Categories);
        public int? ActualWork => GetPropertyValue(() => m_task.ActualWork);
        public DateTime? AssignedTime => GetPropertyValue(() => m_task.AssignedTime);
        public string BillingInformation => GetPropertyValue(() => m_task.BillingInformation);
        public DateTime? CompleteDate => GetPropertyValue(() => m_task.CompleteDate);
        public string Culture => GetPropertyValue(() => m_task.Culture);
        public string Delegator => GetPropertyValue(() => m_task.Delegator);
        public string DisplayCc => GetPropertyValue(() => m_task.DisplayCc);
        public StringList Contacts => GetPropertyValue(() => m_task.Contacts);
        public DateTime? DueDate => GetPropertyValue(() => m_task.DueDate);
        public bool IsComplete => GetPropertyValue(() => m_task.IsComplete);
        public bool IsRecurring => GetPropertyValue(() => m_task.IsRecurring);
        public bool IsTeamTask => GetPropertyValue(() => m_task.IsTeamTask);
        public string Mileage => GetPropertyValue(() => m_task.Mileage);
        public string Owner => GetPropertyValue(() => m_task.Owner);
        public double PercentComplete => GetPropertyValue(() => m_task.PercentComplete);
        public Recurrence Recurrence => GetPropertyValue(() => m_task.Recurrence);
        /// <summary>
        /// Yields null whenever IsReminderSet is false, so callers never see a due-by time for a
        /// task without a reminder.
        /// </summary>
        public DateTime? ReminderDueBy => GetPropertyValue(() => m_task.IsReminderSet ? m_task.ReminderDueBy : (DateTime?)null);
        public int? ReminderMinutesBeforeStart => GetPropertyValue(() => m_task.ReminderMinutesBeforeStart);
        public DateTime? StartDate => GetPropertyValue(() => m_task.StartDate);
        /// <summary>
        /// Null if either date is missing. Otherwise it is the start plus (due minus start): a
        /// start at 09:00 and a due at 17:00 gives 09:00 + 8h = 17:00. The DateTime is built from
        /// raw ticks, so its Kind is Unspecified.
        /// </summary>
        public DateTime? EndDate => this.StartDate == null || this.DueDate == null ? (DateTime?)null : new DateTime(this.StartDate.Value.Ticks).Add(this.DueDate.Value - this.StartDate.Value);
        public TaskStatus? Status => GetPropertyValue(() => m_task.Status);
        public string StatusDescription => GetPropertyValue(() => m_task.StatusDescription);
        public int? TotalWork => GetPropertyValue(() => m_task.TotalWork);
        public Importance Importance => GetPropertyValue(() => m_task.Importance);
        public DateTime? LastModifiedTime => GetPropertyValue(() => m_task.LastModifiedTime);
        public int ChangeCount => GetPropertyValue(() => m_task.ChangeCount);
        public Sensitivity Sensitivity => GetPropertyValue(() => m_task.Sensitivity);
        // CREATED is written as UTC, so not in the user's time zone (ExItem.DateTimeCreated)
        DateTime? IItem.DateTimeCreated => GetPropertyValue(() => (DateTime?)m_task.DateTimeCreated);

        /// <summary>
        /// Explicit implementation, so ITask callers get an ExRecurrence wrapper while the public
        /// Recurrence property still returns the raw EWS object; a task without recurrence gives
        /// null.
        /// </summary>
        IRecurrence ITask.Recurrence
        {
            get
            {
                var recurrence = GetPropertyValue(() => m_task.Recurrence);
                if (recurrence != null)
                {
                    return new ExRecurrence(recurrence);
                }

                return null;
            }
        }

        public string TextBody
        {
            get
            {
                var body = GetPropertyValue(() => m_task.Body.Text);
                // A null or empty body is returned unchanged and skips escaping and wrapping.
                if (string.IsNullOrEmpty(body))
                {
                    return body;
                }

                body = VObject.EscapeText(body);
                // The version comes from the global MigratorSettings singleton, not from the
                // task's own service. Below Exchange2013 the escaped text is wrapped in html/body
                // tags, with each two-character backslash-n sequence replaced by a br tag.
                return MigratorSettings.Instance.ExchangeServerVersion < ExchangeVersion.Exchange2013 ? 
                    "<html><body>" + body.Replace("\\n", "<br>") + "</body></html>" :
                    body;
            }
        }
    }
}
