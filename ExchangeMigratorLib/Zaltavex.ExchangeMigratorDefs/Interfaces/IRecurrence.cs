/*
 * Flattens a recurrence into one set of properties whatever its RecurrenceType, with days, week
 * index and month as EWS managed API enums; the end is given by HasEnd with a nullable occurrence
 * count and a nullable end date.
 */
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Enums;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A recurrence pattern, flattened.</summary>
    public interface IRecurrence
    {
        RecurrenceType RecurrenceType { get; }
        IEnumerable<DayOfTheWeek> DaysOfTheWeek { get; }
        int DayOfMonth { get; }
        DayOfTheWeek DayOfTheWeek { get; }
        DayOfTheWeekIndex DayOfTheWeekIndex { get; }
        Month Month { get; }
        bool HasEnd { get; }
        int? NumberOfOccurrences { get; }
        DateTime? EndDate { get; }
        bool IsInterval { get; }
        int Interval { get; }
    }
}
