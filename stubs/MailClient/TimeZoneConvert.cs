// Stand-in for MailClient.Schedule.TimeZone.TimeZoneConvert (time-zone names of an Exchange server to this system's
// time zones): own code written from the callers in this repository; not the vendor's code. The Windows/IANA name
// table is the TimeZoneConverter package's.
using System;
using System.Collections.Generic;
using System.Linq;
using TimeZoneConverter;

namespace MailClient.Schedule.TimeZone
{
    public static class TimeZoneConvert
    {
        /// <summary>
        /// The system time zone whose id is exactly the given name.
        /// </summary>
        public static bool TryGetSystemTimeZone(string name, out TimeZoneInfo timeZone)
        {
            timeZone = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(tz => tz.Id == name);
            return timeZone != null;
        }

        /// <summary>
        /// The ids the given Windows or IANA name may have on a system (the name itself and its counterpart).
        /// </summary>
        public static bool TryGetSystemName(string name, out string[] names)
        {
            var result = new List<string>();
            if (!string.IsNullOrEmpty(name) && TZConvert.TryWindowsToIana(name, out string iana))
            {
                result.Add(iana);
                result.Add(name);
            }
            else if (!string.IsNullOrEmpty(name) && TZConvert.TryIanaToWindows(name, out string windows))
            {
                result.Add(name);
                result.Add(windows);
            }
            names = result.ToArray();
            return names.Length > 0;
        }

        /// <summary>
        /// The first of the ids that this system knows.
        /// </summary>
        public static TimeZoneInfo FindSystemTimeZoneByIds(string[] ids)
        {
            foreach (string id in ids ?? new string[0])
            {
                if (TryGetSystemTimeZone(id, out TimeZoneInfo timeZone))
                {
                    return timeZone;
                }
            }
            throw new TimeZoneNotFoundException("None of the time zones is known: " + string.Join(", ", ids ?? new string[0]));
        }
    }
}
