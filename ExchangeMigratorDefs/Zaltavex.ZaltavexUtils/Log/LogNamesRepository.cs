using System;
using System.IO;

namespace Zaltavex.ZaltavexUtils.Log
{
    /// <summary>
    /// Allows to automatically generate of new names of logs
    /// </summary>
    public class LogNamesRepository
    {
        #region Instance creation
        /// <summary>
        /// All methods are static; the private constructor leaves Instance as the only way to get
        /// an object.
        /// </summary>
        LogNamesRepository()
        {
        }

        /// <summary>
        /// property to get instance of the class
        /// </summary>
        public static LogNamesRepository Instance
        {
            get
            {
                return Nested.instance;
            }
        }
        #endregion

        /// <summary>
        /// returns log name
        /// </summary>
        /// <returns></returns>
        public static string GetFileName()
        {
            DateTime time = DateTime.Now;
            int increment = 0;
            string fileName;
            do
            {
                // hh is the 12-hour clock, so names from 2 a.m. and 2 p.m. look alike; the suffix
                // after __ counts up while that name exists in the current directory.
                fileName = string.Format("{0:MM_dd_yyyy_hh_mm_ss}__{1}.txt", time, increment);
                ++increment;
            } while (File.Exists(fileName) && increment < 100);
            return fileName;
        }



        /// <summary>
        /// Computed once per process: later calls get the same name whatever initialDirectory they
        /// pass.
        /// </summary>
        static bool m_directoryGenerated;
        static string m_directoryName;
        /// <summary>
        /// returns log directory name
        /// </summary>
        /// <returns></returns>
        public static string GetDirectoryName()
        {
            return GetDirectoryName(string.Empty);
        }

        /// <summary>
        /// returns log directory name
        /// </summary>
        /// <returns></returns>
        public static string GetDirectoryName(string initialDirectory)
        {
            if (!m_directoryGenerated)
            {
                DateTime time = DateTime.Now;
                int increment = 0;
                do
                {
                    // The name is MMddyyyy@hhmmss#N under initialDirectory, again with a 12-hour
                    // clock.
                    m_directoryName = Path.Combine(initialDirectory, string.Format(@"{0:MMddyyyy}@{1:hhmmss}#{2}", time, time, increment));
                    ++increment;
                } while (Directory.Exists(m_directoryName) && increment < 100);

                // If all 100 names were taken the flag stays false and the next call searches
                // again.
                m_directoryGenerated = !Directory.Exists(m_directoryName);
            }
            return m_directoryName;
        }

        /// <summary>
        /// returns log directory name, and creates the directory when asked to
        /// </summary>
        public static string GetDirectoryName(string initialDirectory, bool create)
        {
            string directoryName = GetDirectoryName(initialDirectory);
            if (create)
            {
                // CreateDirectory does nothing when the directory is already there.
                Directory.CreateDirectory(directoryName);
            }
            return directoryName;
        }

        /// <summary>
        /// make string representation of string as it has prefixed leading zero, if length is equal to one
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string Encapsulate(int value)
        {
            return Encapsulate(value, 2);
        }

        /// <summary>
        /// make string representation of string as it has prefixed leading zero, if length is equal to one
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string Encapsulate(int value, int digits)
        {
            string valueString = string.Format("{0}", value);
            // Pads to 2 or 3 digits only; other widths and values already wide enough are left as
            // they are. Examples: (7, 3) gives "007", (42, 3) gives "042", (123, 2) gives "123".
            switch (digits)
            {
                case 2:
                    if (value < 10)
                    {
                        valueString = string.Format("0{0}", value);
                    }
                    break;
                case 3:
                    if (value < 10)
                    {
                        valueString = string.Format("00{0}", value);
                    }
                    else if (value < 100)
                    {
                        valueString = string.Format("0{0}", value);
                    }
                    break;
            }
            return valueString;
        }


        /// <summary>
        /// Return timestamp
        /// </summary>
        /// <returns></returns>
        public static string GetTimeStamp()
        {
            DateTime time = DateTime.Now;
            // Hours use the 24-hour clock here: 9:05:03 and 7 ms give "09:05:03.007", then
            // month/day/year.
            return string.Format("{0}:{1}:{2}.{3}-{4}/{5}/{6}", 
                                 Encapsulate(time.Hour), 
                                 Encapsulate(time.Minute), 
                                 Encapsulate(time.Second), 
                                 Encapsulate(time.Millisecond, 3), 
                                 Encapsulate(time.Month), 
                                 Encapsulate(time.Day), 
                                 time.Year);
        }


        /// <summary>
        /// instance holder for lazy instantiation
        /// </summary>
        class Nested
        {
            /// <summary>
            /// The empty static constructor keeps the instance from being built before Instance is
            /// first read.
            /// </summary>
            static Nested()
            {
            }
            internal static readonly LogNamesRepository instance = new LogNamesRepository();
        }

    }
}
