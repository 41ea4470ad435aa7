/*
 * Prints a migration's messages and progress to the console and lets the starting thread block
 * until the migrator reports the end. MigrationFinished records the result and sets the event that
 * WaitForFinish waits on.
 */
using System;
using System.Threading;
using Zaltavex.ExchangeMigratorDefs.Interfaces;

namespace Zaltavex.ExchangeMigratorConsole.Core
{
    /// <summary>
    /// Reports a running migration on the console
    /// </summary>
    public class ConsoleReporter : IPageMigration
    {
        /// <summary>
        /// This is a manual reset event, so once set it stays set, and WaitForFinish returns at
        /// once if the migration has already finished.
        /// </summary>
        private readonly ManualResetEvent m_finished = new ManualResetEvent(false);

        public bool Success { get; private set; }

        public void ReportMessage(string message)
        {
            Console.WriteLine(message);
        }

        public void ReportProgress(int finished, int all)
        {
            Console.WriteLine(TextTranslatorText("Progress", finished, all));
        }

        public void MigrationFinished(bool success)
        {
            // Success is stored before the event is set, so a thread released by WaitForFinish
            // reads the final result.
            Success = success;
            m_finished.Set();
        }

        /// <summary>
        /// Waits until the migration has finished
        /// </summary>
        public void WaitForFinish()
        {
            m_finished.WaitOne();
        }

        private static string TextTranslatorText(string id, params object[] args)
        {
            return Localization.TextTranslator.Instance.Translate(id, args);
        }
    }
}
