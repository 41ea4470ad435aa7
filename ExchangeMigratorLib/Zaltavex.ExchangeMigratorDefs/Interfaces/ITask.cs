/*
 * Exposes a source task as read-only properties that use the EWS enums for importance, sensitivity
 * and status, and IRecurrence for the recurrence pattern. The dates and the status are nullable,
 * so a field the source lacks can be given as null.
 */
using System;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A task of the source, read field by field to build a VTODO.</summary>
    public interface ITask : IItem
    {
        StringList Categories { get; }
        int ChangeCount { get; }
        DateTime? CompleteDate { get; }
        StringList Contacts { get; }
        string DisplayCc { get; }
        DateTime? DueDate { get; }
        Importance Importance { get; }
        bool IsComplete { get; }
        bool IsRecurring { get; }
        DateTime? LastModifiedTime { get; }
        string Owner { get; }
        double PercentComplete { get; }
        IRecurrence Recurrence { get; }
        DateTime? ReminderDueBy { get; }
        Sensitivity Sensitivity { get; }
        DateTime? StartDate { get; }
        TaskStatus? Status { get; }
        string TextBody { get; }
    }
}
