using System;
using Zaltavex.ExchangeMigratorConsole.Core.ApplicationInternals;
using Zaltavex.ExchangeMigratorConsole.Localization;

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
