/*
 * Splits the span from a start date up to the shared synchronized "now" into consecutive yearly
 * date ranges. The constructor builds the first range and leaves m_year at the year the next range
 * will cover. Each GenerateNextBlock call replaces CurrentBlock with the following calendar year.
 * The range for the current year ends at the time captured in the constructor rather than at year
 * end. After that final range has been handed out, the next call sets IsFinished and returns the
 * same range again.
 */
using System;
using Zaltavex.ExchangeMigratorDefs;
using Zaltavex.ExchangeMigratorDefs.Utils;

namespace Zaltavex.ExchangeMigratorJournal.Utils
{
    public class DateTimeBlock
    {
        Tuple<DateTime, DateTime> m_currentBlock;
        DateTime m_lastDateBlock;
        DateTime m_currentDate;
        DateTime m_startBlock;
        bool m_isLast;
        bool m_isFinished;
        int m_year;

        public bool IsFinished
        {
            get
            {
                return m_isFinished;
            }
        }

        public Tuple<DateTime, DateTime> CurrentBlock
        {
            get
            {
                return m_currentBlock;
            }
        }

        public DateTimeBlock(DateTime startBlock)
        {
            m_currentDate = TimeSynchronization.Instance.DateTimeNow;
            m_lastDateBlock = m_currentDate;

            m_startBlock = startBlock;

            if (m_startBlock.Year == m_currentDate.Year)
            {
                m_currentBlock = new Tuple<DateTime,DateTime>(startBlock, m_currentDate);
                m_year = startBlock.Year;
                m_isLast = true;
            }
            else
            {
                // A start year of 1900 makes the first range run from the start date to the end of
                // 2005, so the next generated range covers 2006.
                if (startBlock.Year == 1900)
                {
                    int firstBlockYear = 2005;
                    m_currentBlock = new Tuple<DateTime, DateTime>(startBlock, new DateTime(firstBlockYear, 12, 31, 23, 59, 59, 999));
                    m_year = firstBlockYear;
                }
                else
                {
                    m_currentBlock = new Tuple<DateTime, DateTime>(startBlock, new DateTime(startBlock.Year, 12, 31, 23, 59, 59, 999));
                    m_year = startBlock.Year;
                }

            }

            // For example, a start of 2020-05-01 with "now" in 2023 gives 2020-05-01 to 2020-12-31
            // here and leaves 2021 for the next call. The later calls yield 2021, 2022, and then
            // 2023-01-01 up to now.
            m_year++;
        }

        private Tuple<DateTime, DateTime> CreateNextBlock()
        {
            Tuple<DateTime, DateTime> nextBlock;
            if (m_isLast)
            {
                m_isFinished = true;
            }
            if (m_isLast && m_isFinished)
            {
                nextBlock = m_currentBlock;
            }
            else
            {
                // Reaching the captured year marks this range as the last one, so the next call
                // only finishes the sequence.
                if (m_year == m_lastDateBlock.Year)
                {
                    nextBlock = new Tuple<DateTime, DateTime>(new DateTime(m_year, 1, 1), m_lastDateBlock);
                    m_isLast = true;
                }
                else
                {
                    nextBlock = new Tuple<DateTime, DateTime>(new DateTime(m_year, 1, 1), new DateTime(m_year, 12, 31, 23, 59, 59, 999));
                    m_year++;
                }
            }

            return nextBlock;
        }

        public Tuple<DateTime, DateTime> GenerateNextBlock()
        {
            return m_currentBlock = CreateNextBlock();
        }
    }
}
