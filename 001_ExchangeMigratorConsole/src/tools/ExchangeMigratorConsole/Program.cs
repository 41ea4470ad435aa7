using System;
using System.IO;
using Zaltavex.ExchangeMigratorConsole.Core.ApplicationInternals;
using Zaltavex.ExchangeMigratorConsole.Localization;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorJournal.Settings;

namespace Zaltavex.ExchangeMigratorConsole
{
    /// <summary>
    /// The start: ExchangeMigratorConsole.exe &lt;settings.xml&gt; [user@domain ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            AppCore core = AppCore.Instance;
            core.ConfigureLogs();
            core.OpenFileLog();
            core.StartApplication();
            core.DoLog(TextTranslator.Instance.Translate("Started", AppCore.LogsDir));
            int exitCode = 0;
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && !core.CheckRcpWrapper())
                {
                    core.UpdateRcpWrapper();
                }
                if (args.Length < 1)
                {
                    Console.Error.WriteLine(TextTranslator.Instance.Translate("Usage"));
                    exitCode = 2;
                }
                else
                {
                    // Step 2: the settings file, then the journal in the folder it names (relative to the settings file).
                    MigratorSettings.Load(args[0]);
                    string journal = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), MigratorSettings.Instance.JournalPath);
                    JournalOperator.Instance.Open(journal);
                    core.DoLog("Settings read from " + Path.GetFullPath(args[0]) + ", journal opened in " + journal);
                    Console.WriteLine("Settings: " + Path.GetFullPath(args[0]));
                    Console.WriteLine("Journal: " + journal);
                }
            }
            catch (Exception ex)
            {
                core.DoLog(ex.ToString());
                Console.Error.WriteLine(TextTranslator.Instance.Translate("Failed", ex.Message));
                exitCode = 1;
            }
            finally
            {
                core.StopApplication();
                core.CloseLogs();
            }
            return exitCode;
        }
    }
}
