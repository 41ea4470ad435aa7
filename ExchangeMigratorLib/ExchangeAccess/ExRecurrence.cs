/*
 * Adapts an EWS Recurrence to IRecurrence. RecurrenceType classifies the runtime pattern class.
 * Each pattern-specific getter works only for the pattern classes it checks and throws
 * InvalidOperationException for any other, so callers should check RecurrenceType or IsInterval
 * first. HasEnd, NumberOfOccurrences and EndDate are read straight from the base Recurrence for
 * every pattern.
 */
using System;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Interfaces;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    public class ExRecurrence : IRecurrence
    {
        private readonly Recurrence m_recurrence;

        public ExRecurrence(Recurrence recurrence)
		{
			this.m_recurrence = recurrence;
		}

        public RecurrenceType RecurrenceType
        {
            get 
			{
                // The four regeneration kinds all map to one Regeneration value, so whether the
                // pattern was daily, weekly, monthly or yearly is not reported.
                if (m_recurrence is Recurrence.DailyRegenerationPattern ||
                    m_recurrence is Recurrence.WeeklyRegenerationPattern ||
                    m_recurrence is Recurrence.MonthlyRegenerationPattern ||
                    m_recurrence is Recurrence.YearlyRegenerationPattern)
                {
                    return RecurrenceType.Regeneration;
                }
                else if (m_recurrence is Recurrence.DailyPattern)
                {
                    return RecurrenceType.Daily;
                }
                else if (m_recurrence is Recurrence.WeeklyPattern)
                {
                    return RecurrenceType.Weekly;
                }
                else if (m_recurrence is Recurrence.MonthlyPattern)
                {
                    return RecurrenceType.Monthly;
                }
                else if (m_recurrence is Recurrence.RelativeMonthlyPattern)
                {
                    var pattern = m_recurrence as Recurrence.RelativeMonthlyPattern;
                    // A relative monthly pattern whose day (Sunday..WeekendDay) or index
                    // (First..Last) is outside the known enum range is reported as plain Monthly
                    // rather than MonthlyRelative.
                    if (pattern.DayOfTheWeek < DayOfTheWeek.Sunday || pattern.DayOfTheWeek > DayOfTheWeek.WeekendDay ||
                        pattern.DayOfTheWeekIndex < DayOfTheWeekIndex.First || pattern.DayOfTheWeekIndex > DayOfTheWeekIndex.Last)
                    {
                        return RecurrenceType.Monthly;
                    }
                    return RecurrenceType.MonthlyRelative;
                }
                else if (m_recurrence is Recurrence.YearlyPattern)
                {
                    return RecurrenceType.Yearly;
                }
                else if (m_recurrence is Recurrence.RelativeYearlyPattern)
                {
                    var pattern = m_recurrence as Recurrence.RelativeYearlyPattern;
                    // Same range check as the monthly case, plus a month outside
                    // January..December. Any out-of-range value reports plain Yearly rather than
                    // YearlyRelative.
                    if (pattern.DayOfTheWeek < DayOfTheWeek.Sunday || pattern.DayOfTheWeek > DayOfTheWeek.WeekendDay ||
                        pattern.DayOfTheWeekIndex < DayOfTheWeekIndex.First || pattern.DayOfTheWeekIndex > DayOfTheWeekIndex.Last ||
                        pattern.Month < Month.January || pattern.Month > Month.December)
                    {
                        return RecurrenceType.Yearly;
                    }
                    return RecurrenceType.YearlyRelative;
                }
                // Any Recurrence subclass not matched above gives Unknown.
                return RecurrenceType.Unknown;
            }
        }

        public System.Collections.Generic.IEnumerable<DayOfTheWeek> DaysOfTheWeek
        {
            get
            {
                // Only the WeeklyPattern class is accepted here.
                if (m_recurrence is Recurrence.WeeklyPattern)
                {
                    return (m_recurrence as Recurrence.WeeklyPattern).DaysOfTheWeek;
                }
                throw new InvalidOperationException("DaysOfTheWeek is implemented for weekly patterns only");
            }
        }

        public int DayOfMonth
        {
            get
            {
                // Absolute monthly and yearly patterns only; relative ones expose DayOfTheWeek and
                // DayOfTheWeekIndex instead.
                if (m_recurrence is Recurrence.MonthlyPattern)
                {
                    return (m_recurrence as Recurrence.MonthlyPattern).DayOfMonth;
                }
                else if (m_recurrence is Recurrence.YearlyPattern)
                {
                    return (m_recurrence as Recurrence.YearlyPattern).DayOfMonth;
                }
                throw new InvalidOperationException("DayOfMonth is implemented for monthly and yearly patterns only");
            }
        }

        public DayOfTheWeek DayOfTheWeek
        {
            get
            {
                // Relative patterns only; absolute monthly and yearly patterns expose DayOfMonth
                // instead.
                if (m_recurrence is Recurrence.RelativeMonthlyPattern)
                {
                    return (m_recurrence as Recurrence.RelativeMonthlyPattern).DayOfTheWeek;
                }
                else if (m_recurrence is Recurrence.RelativeYearlyPattern)
                {
                    return (m_recurrence as Recurrence.RelativeYearlyPattern).DayOfTheWeek;
                }
                throw new InvalidOperationException("DayOfTheWeek is implemented for relative monthly and yearly patterns only");
            }
        }

	    public DayOfTheWeekIndex DayOfTheWeekIndex
	    {
            get
            {
                if (m_recurrence is Recurrence.RelativeMonthlyPattern)
                {
                    return (m_recurrence as Recurrence.RelativeMonthlyPattern).DayOfTheWeekIndex;
                }
                else if (m_recurrence is Recurrence.RelativeYearlyPattern)
                {
                    return (m_recurrence as Recurrence.RelativeYearlyPattern).DayOfTheWeekIndex;
                }
                throw new InvalidOperationException("DayOfTheWeekIndex is implemented for relative monthly and yearly patterns only");
            }
	    }

        public Month Month
        {
            get
            {
                // Accepted for both absolute and relative yearly patterns, and for no monthly
                // ones.
                if (m_recurrence is Recurrence.YearlyPattern)
                {
                    return (m_recurrence as Recurrence.YearlyPattern).Month;
                }
                else if (m_recurrence is Recurrence.RelativeYearlyPattern)
                {
                    return (m_recurrence as Recurrence.RelativeYearlyPattern).Month;
                }
                throw new InvalidOperationException("DayOfTheWeekIndex is implemented for relative monthly and yearly patterns only");
            }
        }

        public bool HasEnd
        {
            get 
            {
                // Read from the base Recurrence, so this works for every pattern class without a
                // type check.
                return m_recurrence.HasEnd;
            }
        }

	    public int? NumberOfOccurrences
	    {
            get
            {
                return m_recurrence.NumberOfOccurrences;
            }
	    }
	
        public DateTime? EndDate
	    {
            get
            {
                return m_recurrence.EndDate;
            }
	    }

        public bool IsInterval
        {
            get
            {
                // True for any interval-based pattern, which lets a caller check before reading
                // Interval, since Interval throws for everything else.
                return m_recurrence is Recurrence.IntervalPattern;
            }
        }

        public int Interval
        {
            get
            {
                if (m_recurrence is Recurrence.IntervalPattern)
                {
                    return (m_recurrence as Recurrence.IntervalPattern).Interval;
                }
                throw new InvalidOperationException("Interval is implemented for interval patterns only");
            }
        }
    }
}
