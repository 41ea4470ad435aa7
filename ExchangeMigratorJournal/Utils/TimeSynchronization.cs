/*
 * Holds one process-wide UTC timestamp that only ResetCurrentDate sets and DateTimeNow reads.
 * Callers such as DateTimeBlock therefore share the same "now" until the next reset. Reads and
 * writes take the same lock.
 */
using System;

namespace Zaltavex.ExchangeMigratorJournal.Utils
{
    public class TimeSynchronization
    {
        DateTime m_dateTimeNow;
        readonly object m_locker = new object();

        TimeSynchronization()
        {
        }

        /// <summary>
        /// The static field initializer creates the single instance when Instance is first read,
        /// relying on the runtime's thread-safe type initialization.
        /// </summary>
        private class Nested
        {
            internal static readonly TimeSynchronization instance = new TimeSynchronization();
        }

        public static TimeSynchronization Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        /// <summary>
        /// Returns default(DateTime), year 1, until ResetCurrentDate has been called at least once.
        /// </summary>
        public DateTime DateTimeNow
        {
            get
            {
                lock (Locker)
                {
                    return m_dateTimeNow;
                }
            }
        }

        protected object Locker
        {
            get
            {
                return m_locker;
            }
        }

        public void ResetCurrentDate()
        {
            lock (Locker)
            {
                m_dateTimeNow = DateTime.UtcNow;
            }
        }
    }
}
