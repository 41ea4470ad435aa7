using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.Protocols
{
    public static class ProtocolUtils
    {
        /// <summary>
        /// Example: month 3, day 5, 9:07:02.045 gives "…-03-05T09:07:02.045". The year is not
        /// padded. DateTime.Kind is ignored.
        /// </summary>
        public static string GetEasDate(DateTime time)
        {
            return string.Format("{0}-{1}-{2}T{3}:{4}:{5}.{6}",
                time.Year,
                Encapsulate(time.Month, 2),
                Encapsulate(time.Day, 2),
                Encapsulate(time.Hour, 2),
                Encapsulate(time.Minute, 2),
                Encapsulate(time.Second, 2),
                Encapsulate(time.Millisecond, 3));
        }

        /// <summary>
        /// Same fields without separators or milliseconds, e.g. "…0305T090702".
        /// </summary>
        public static string GetVersitDate(DateTime time)
        {
            return string.Format("{0}{1}{2}T{3}{4}{5}",
                time.Year,
                Encapsulate(time.Month, 2),
                Encapsulate(time.Day, 2),
                Encapsulate(time.Hour, 2),
                Encapsulate(time.Minute, 2),
                Encapsulate(time.Second, 2));
        }

        /// <summary>
        /// Appends "Z" without converting, so the caller must pass a UTC time. The same applies to
        /// GetVersitDateZulu.
        /// </summary>
        public static string GetEasDateZulu(DateTime time)
        {
            return string.Format("{0}Z", GetEasDate(time));
        }

        /// <summary>
        /// Converts the sensitivity to its numeric value
        /// </summary>
        /// <param name="sensitivity">Sensitivity for conversion</param>
        /// <returns>0 if no one of 1, 2 or 3</returns>
        public static int GetSensitivity(Sensitivity sensitivity)
        {
            int value = 0;
            // Any value not listed keeps 0, the same as Normal.
            switch (sensitivity)
            { 
                case Sensitivity.Normal: value = 0; break;
                case Sensitivity.Personal: value = 1; break;
                case Sensitivity.Private: value = 2; break;
                case Sensitivity.Confidential: value = 3; break;
            }

            return value;
        }

        public static string GetVersitDateZulu(DateTime time)
        {
            return string.Format("{0}Z", GetVersitDate(time));
        }

        public static string GetBool(bool value)
        {
            return value ? ("1") : ("0");
        }

        /// <summary>
        /// Encapsulates the input value to a string with the same length as parameter digits shows
        /// </summary>
        /// <param name="value">The value of time unit</param>
        /// <param name="digits">The lenght of the result string</param>
        /// <returns>The parameter: value string with 0-s in the beginning</returns>
        public static string Encapsulate(int value, int digits)
        {
            string text = string.Format("{0}", value);

            // Only widths 2 and 3 pad. Any other width, or a value already that wide or wider, is
            // returned unchanged.
            switch (digits)
            {
                case 2:
                    {
                        if (value < 10)
                        {
                            text = string.Format("0{0}", value);
                        }
                        break;
                    }

                case 3:
                    {
                        // Example: 7 gives "007", 45 gives "045", 450 stays "450".
                        if (value < 10)
                        {
                            text = string.Format("00{0}", value);
                        }

                        else if (value < 100)
                        {
                            text = string.Format("0{0}", value);
                        }
                        break;
                    }
            }

            return text;
        }

        /// <summary>
        /// Returnes comma separated list
        /// </summary>
        /// <param name="list">Generic list of strings</param>
        /// <returns>If list is null returns empty string</returns>
        public static string GetCommaList(List<string> list)
        {
            //Created for Exchange 2007 support
            var result = new StringBuilder();
            // A null list and an empty list both give "".
            if (list != null)
            {
                foreach (var item in list)
                {
                    if (result.Length > 0)
                    {
                        result.Append(string.Format(", {0}", item));
                    }
                    else
                    {
                        result.Append(item);
                    }
                }
            }
            return result.ToString();
        }
    }
}
