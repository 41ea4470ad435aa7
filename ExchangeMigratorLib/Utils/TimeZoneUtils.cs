using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using MailClient.Schedule.TimeZone;
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Runtime.Serialization;

namespace Zaltavex.ExchangeMigratorLib.Utils
{
    /// <summary>
    /// Resolves time zone names and builds the EAS time zone as base64 of a 172-byte
    /// TIME_ZONE_INFORMATION.
    /// </summary>
    internal class TimeZoneUtils
    {
        /// <summary>
        /// Null when the runtime's AdjustmentRule has no such field. The standard bias is then
        /// always zero.
        /// </summary>
        private static readonly MemberInfo m_baseUtcOffsetDeltaInfo = InitInfo();
        private static Helper m_log = new Helper(nameof(TimeZoneUtils));

        // https://docs.microsoft.com/en-us/win32/api/timezoneapi/ns-timezoneapi-tagtimezoneinformation
        // https://docs.microsoft.com/en-us/previous-versions/ms173373(v=vs.80)?redirectedfrom=MSDN
        [StructLayout(LayoutKind.Sequential, Size = 172, CharSet = CharSet.Unicode)]
        private unsafe struct TIME_ZONE_INFORMATION
        {
            /* Omit [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] because that will prevent the Unicode
             * encoding of the string.  Instead, we'll hard code the size of the structure and use the StructLayout
             * attribute to specify the size.
             */
            public int Bias;
            /// <summary>
            /// 4 (Bias) + 64 (32 UTF-16 chars) + 16 + 4 + 64 + 16 + 4 = 172 bytes, which matches
            /// Size and the blob length.
            /// </summary>
            public fixed char StandardName[32];
            public SYSTEMTIME StandardDate;
            public int StandardBias;
            public fixed char DaylightName[32];
            public SYSTEMTIME DaylightDate;
            public int DaylightBias;
        }

        //https://docs.microsoft.com/en-us/windows/win32/api/minwinbase/ns-minwinbase-systemtime
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        private struct SYSTEMTIME
        {
            public UInt16 wYear;                // must be zero if we are using the DaylightDate as wDay and wDayOfWeek are used for calculations
            public UInt16 wMonth;
            public UInt16 wDayOfWeek;
            public UInt16 wDay;       
            public UInt16 wHour;
            public UInt16 wMinute;
            public UInt16 wSecond;    // only kept for consistency
            public UInt16 wMilliseconds; // only kept for consistency
        }

        /// <summary>
        /// Gets the value of the m_baseUtcOffsetDelta member of the <see cref="TimeZoneInfo.AdjustmentRule"/>
        /// class via reflection.
        /// </summary>
        /// <returns>The private member info if found.</returns>
        /// <exception cref="InvalidOperationException">It was not possible to locate the member info.</exception>
        private static MemberInfo InitInfo()
        {
            // Looked up by field name, so a runtime that names it differently ends up on the null
            // path.
            MemberInfo[] members = FormatterServices.GetSerializableMembers(typeof(TimeZoneInfo.AdjustmentRule));
            int i = 0;
            while (i < members.Length && !(members[i].Name.Equals("m_baseUtcOffsetDelta")))
            {
                ++i;
            }
            if (i == members.Length)
            {
                return null; // Mono's AdjustmentRule has no such member (its rules carry no delta)
            }
            return members[i];
        }

        /// <summary>
        /// Gets the standard bias of an <see cref="TimeZoneInfo.AdjustmentRule"/>.
        /// </summary>
        /// <param name="rule">The rule to query.</param>
        /// <returns>The standard bias.</returns>
        private static TimeSpan GetStandardBias(TimeZoneInfo.AdjustmentRule rule)
        {
            // The standard bias is the difference between the base UTC offset and the UTC offset of the rule.
            return rule != null && m_baseUtcOffsetDeltaInfo != null
                ? (TimeSpan)FormatterServices.GetObjectData(rule,
                    new MemberInfo[] { m_baseUtcOffsetDeltaInfo })[0]
                : new TimeSpan(0);
        }

        /// <summary>
        /// Gets the <see cref="TimeZoneInfo.AdjustmentRule"/> which is in effect for the provided date.
        /// </summary>
        /// <param name="tzInfo"><see cref="TimeZoneInfo"/> to query.</param>
        /// <param name="time">Date to find adjustment rules for.</param>
        /// <returns>The first adjustment rule whose effective dates span the specified date, if any.</returns>
        private static TimeZoneInfo.AdjustmentRule GetCurrentRule(TimeZoneInfo tzInfo, DateTime time)
        {
            if (tzInfo == null)
            {
                m_log.WriteLog(LogLevel.ERROR, "Cannot return current adjustment rule. TzInfo not provided.");
                return null;
            }

            TimeZoneInfo.AdjustmentRule[] rules = tzInfo.GetAdjustmentRules();
            TimeZoneInfo.AdjustmentRule rule = null;
            // Assumes rules are in ascending DateStart order and keeps the last rule starting on
            // or before the date.
            foreach (var candidate in rules)
            {
                // Once the date is too late, stop looking.
                if (candidate.DateStart > time.Date)
                {
                    break;
                }
                rule = candidate;
            }
            // A date after the chosen rule's DateEnd, or before the first rule, gives null.
            return rule != null && rule.DateEnd >= time.Date ? rule : null;
        }

        private static TimeZoneInfo FindTzInfoByName(string tzName)
        {
            // "(GMT -00:00) " with its trailing space is treated like an empty name.
            if (string.IsNullOrEmpty(tzName) || tzName.Equals("(GMT -00:00) "))
            {
                m_log.WriteLog(LogLevel.DEBUG, "Returning UTC for empty tzName");
                return TimeZoneInfo.Utc;
            }

            // Order: direct system match, then mapped system names, then exact DisplayName. Every
            // miss ends in UTC, never null.
            if (TimeZoneConvert.TryGetSystemTimeZone(tzName, out var sysTz))
            {
                m_log.WriteLog(LogLevel.DEBUG, $"Returning system TZ {sysTz.StandardName} for tzName={tzName}");
                return sysTz;
            }

            if (!TimeZoneConvert.TryGetSystemName(tzName, out var names))
            {
                var sysTimeZones = TimeZoneInfo.GetSystemTimeZones();
                foreach (var sysTimeZone in sysTimeZones)
                {
                    if (sysTimeZone.DisplayName.Equals(tzName))
                    {
                        m_log.WriteLog(LogLevel.DEBUG, $"Returning system TZ {sysTimeZone.StandardName} for tzName={tzName}");
                        return sysTimeZone;
                    }
                }
                m_log.WriteLog(LogLevel.ERROR, $"Returning UTC. Failed to convert provided TZ name={tzName} to system TZ name list");
                return TimeZoneInfo.Utc;
            }
            try
            {                
                m_log.WriteLog(LogLevel.DEBUG, "Receiving system TZ by using tzNames " + string.Join(", ", names));
                return TimeZoneConvert.FindSystemTimeZoneByIds(names);
            }
            catch (TimeZoneNotFoundException)
            {
                m_log.WriteLog(LogLevel.ERROR, "Returning UTC. Failed to find TZ by ID");
                return TimeZoneInfo.Utc;
            }
        }

        /// <summary>
        /// Looks for the current rule using GetCurrentRule, then constructs and returns the correct value.
        /// </summary>
        /// <param name="tzInfo">The time zone information to get the EAS compatible ID of</param>
        /// <param name="time">The time to get the starting point for the adjustment rule</param>
        /// <returns>An EAS compatible ID of the given DateTime or an empty string if tzinfo is null.</returns>
        public static unsafe string ConstructEasTimeZoneStr(TimeZoneInfo tzInfo, DateTime time)
        {
            // Callers get an empty string, not an exception, for a missing zone.
            if (tzInfo == null)
            {
                m_log.WriteLog(LogLevel.ERROR, "Cannot construct EAS TZ. Missing tzInfo");
                return string.Empty;
            }

            TIME_ZONE_INFORMATION timeZoneInfo = new TIME_ZONE_INFORMATION();
            // Bias is minutes added to local time to reach UTC, hence the sign flip. UTC+01:00
            // gives -60.
            timeZoneInfo.Bias = -(int)tzInfo.BaseUtcOffset.TotalMinutes;
            char[] standardName = tzInfo.StandardName.ToCharArray();
            // Names are cut at 32 chars. Unused chars stay zero from the new struct, but a name of
            // 32 or more chars has no terminator.
            Marshal.Copy(standardName, 0, new IntPtr(timeZoneInfo.StandardName), Math.Min(standardName.Length, 32));
            char[] daylightName = tzInfo.DaylightName.ToCharArray();
            Marshal.Copy(daylightName, 0, new IntPtr(timeZoneInfo.DaylightName), Math.Min(daylightName.Length, 32));
            var rule = GetCurrentRule(tzInfo, time);
            // Without a current rule, both biases are 0.
            timeZoneInfo.StandardBias = -(int)GetStandardBias(rule).TotalMinutes;
            // A one-hour daylight delta gives DaylightBias -60.
            timeZoneInfo.DaylightBias = rule != null ? -(int)rule.DaylightDelta.TotalMinutes : 0;
            // Year 0 marks a yearly recurring transition, in which wDay holds the week of the
            // month (5 meaning last).
            timeZoneInfo.StandardDate.wYear = 0;
            timeZoneInfo.DaylightDate.wYear = 0;
            // StandardDate is the return to standard time (transition end) and DaylightDate is the
            // start. Month 0 marks no transition.
            timeZoneInfo.StandardDate.wMonth = (UInt16)(tzInfo.SupportsDaylightSavingTime && rule != null ? rule.DaylightTransitionEnd.Month : 0);
            timeZoneInfo.DaylightDate.wMonth = (UInt16)(tzInfo.SupportsDaylightSavingTime && rule != null ? rule.DaylightTransitionStart.Month : 0);
            timeZoneInfo.StandardDate.wDay = (UInt16)(rule != null ? rule.DaylightTransitionEnd.Week : 0);
            timeZoneInfo.StandardDate.wHour = (UInt16)(rule != null ? rule.DaylightTransitionEnd.TimeOfDay.Hour : 0);
            timeZoneInfo.StandardDate.wMinute = (UInt16)(rule != null ? rule.DaylightTransitionEnd.TimeOfDay.Minute : 0);
            // DayOfWeek numbers Sunday as 0, the same as wDayOfWeek.
            timeZoneInfo.StandardDate.wDayOfWeek = (UInt16)(rule != null ? (int)rule.DaylightTransitionEnd.DayOfWeek : 0);
            timeZoneInfo.StandardDate.wSecond = 0;
            timeZoneInfo.StandardDate.wMilliseconds = 0;
            timeZoneInfo.DaylightDate.wDay = (UInt16)(rule != null ? rule.DaylightTransitionStart.Week : 0);
            timeZoneInfo.DaylightDate.wHour = (UInt16)(rule != null ? rule.DaylightTransitionStart.TimeOfDay.Hour : 0);
            timeZoneInfo.DaylightDate.wMinute = (UInt16)(rule != null ? rule.DaylightTransitionStart.TimeOfDay.Minute : 0);
            timeZoneInfo.DaylightDate.wDayOfWeek = (UInt16)(rule != null ? (int)rule.DaylightTransitionStart.DayOfWeek : 0);
            timeZoneInfo.DaylightDate.wSecond = 0;
            timeZoneInfo.DaylightDate.wMilliseconds = 0;

            // Copies the raw struct bytes in the machine's native byte order.
            var unmanagedPointer = new IntPtr(&timeZoneInfo);
            byte[] blobArray = new byte[172];
            Marshal.Copy(unmanagedPointer, blobArray, 0, 172);

            // 172 bytes encode to 232 base64 chars (58 groups of 4).
            string serialized = System.Convert.ToBase64String(blobArray);
            m_log.WriteLog(LogLevel.DEBUG, $"Returning EAS TZ={serialized} for time={time} and tz={tzInfo.StandardName}");
            return serialized;
        }

        /// <summary>
        /// Gets the <see cref="TimeZoneInfo"/> corresponding to the provided time zone name.  Will use the given function to fetch the actual time zone information if needed for the server version.
        /// </summary>
        /// <param name="accessor">Function specifying how <see cref="TimeZoneInfo"/> can be fetched if needed for the server version.</param>
        /// <param name="tzName">The time zone name to search for.</param>
        /// <returns>The <see cref="TimeZoneInfo"/> corresponding to the provided name or null if it could not be found.</returns>
        public static TimeZoneInfo GetTzInfo(Func<TimeZoneInfo> accessor, string tzName)
        {
            //exchange server supports TZ
            if (MigratorSettings.Instance.ExchangeServerVersion > Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2007_SP1)
            {
                // A null accessor falls through to lookup by tzName.
                if (accessor != null)
                {
                    TimeZoneInfo tzi = accessor();
                    if (tzi == null)
                    {
                        m_log.WriteLog(LogLevel.ERROR, "Returning UTC TzInfo. Accessor didn't return anything");
                        // An accessor returning null gives UTC.
                        return TimeZoneInfo.Utc;
                    }
                    var id = tzi.Id;
                    // Exchange sometimes prepends invalid tz names with "[INVALID] " to indicate it cannot find
                    // a match with a windows tz name.  However, it can find one with the IANA name.  In this case
                    // the provided TZ is not really invalid.  We just need to strip the "[INVALID] " portion and
                    // try searching for a match in our time zone lists.
                    if (id.StartsWith("[INVALID] "))
                    {
                        m_log.WriteLog(LogLevel.DEBUG, "Removed [INVALID] from tzName=" + tzName);
                        // "[INVALID] " is 10 chars. The rest of the id replaces tzName for the
                        // lookup below.
                        tzName = id.Substring(10);
                    }
                    else
                    {
                        // An id matching no known zone resolves to UTC here, not to the accessor's
                        // zone.
                        TimeZoneInfo tz = FindTzInfoByName(tzi.Id);
                        if (tz != null)
                        {
                            tzi = tz;
                        }
                        m_log.WriteLog(LogLevel.DEBUG, "Returning tz=" + tzi.StandardName);
                        return tzi;
                    }
                }
            }

            //working with string dates -> we need to construct TIME_ZONE_INFORMATION
            return FindTzInfoByName(tzName);
        }
    }
}
