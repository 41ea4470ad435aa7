/*
 * Runs a migration from the command line: the first argument is a settings file and any further
 * arguments are user addresses to migrate. Main sets up logging, loads the settings and opens the
 * journal. Migrate then tests the source and the target, lets the source-specific finder search
 * for domains and users, chooses the items per domain, and runs MigratorCore until the reporter
 * signals the end. Every check and search goes through Run, which executes an AsyncOperationBase
 * on the calling thread and hands back its collected errors. The exit code is 0 on success, 1 on
 * any failure and 2 when no settings file is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zaltavex.ExchangeMigratorConsole.Core;
using Zaltavex.ExchangeMigratorConsole.Core.ApplicationInternals;
using Zaltavex.ExchangeMigratorConsole.Localization;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorEngine.MigrationCore;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.Com.Access;
using Zaltavex.ExchangeMigratorLib.DirectoryService;
using Zaltavex.ExchangeMigratorLib.GraphService;
using Zaltavex.ExchangeMigratorLib.IMAP;
using Zaltavex.ExchangeMigratorLib.KerioConnect;
using Zaltavex.ExchangeMigratorLib.Services;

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
            core.OpenMemoryLog();
            core.OpenFileLog();
            core.StartApplication();
            core.DoLog(TextTranslator.Instance.Translate("Started", AppCore.LogsDir));
            int exitCode = 0;
            try
            {
                // The wrapper is checked and updated only on a Windows NT platform.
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
                    // The settings file, then the journal in the folder it names (relative to the settings file).
                    MigratorSettings.Load(args[0]);
                    // The journal path is resolved against the settings file's folder, not the
                    // working directory; Path.Combine returns the journal path unchanged when it
                    // is already absolute.
                    string journal = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), MigratorSettings.Instance.JournalPath);
                    JournalOperator.Instance.Open(journal);
                    core.DoLog("Settings read from " + Path.GetFullPath(args[0]) + ", journal opened in " + journal);
                    Console.WriteLine("Settings: " + Path.GetFullPath(args[0]));
                    Console.WriteLine("Journal: " + journal);
                    // Arguments after the settings file are the users; when there are none, the
                    // list is empty and no user filter is applied.
                    exitCode = Migrate(args.Skip(1).ToList());
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from loading the settings or opening the journal,
                // is logged in full, only its message reaches the console, and the exit code
                // becomes 1.
                core.DoLog(ex.ToString());
                Console.Error.WriteLine(TextTranslator.Instance.Translate("Failed", ex.Message));
                exitCode = 1;
            }
            finally
            {
                // This runs on every path, so the application is stopped and the logs are closed
                // even after a failure.
                core.StopApplication();
                core.CloseLogs();
            }
            return exitCode;
        }

        /// <summary>
        /// Tests the source and the target, finds domains and accounts, selects them and migrates them
        /// </summary>
        private static int Migrate(List<string> users)
        {
            // Source and target errors are gathered together so both are reported in one run; the
            // search runs only when neither reported any.
            List<string> errors = VerifySource(users);
            errors.AddRange(Run(new ZaltaVexTestAsync(false)));
            if (errors.Count == 0)
            {
                // Replacing the list here loses nothing, because it was empty.
                errors = Run(CreateFinder(users));
            }
            if (errors.Count > 0)
            {
                errors.ForEach(error => Console.Error.WriteLine(TextTranslator.Instance.Translate("Failed", error)));
                return 1;
            }
            SelectItems(users);

            ConsoleReporter reporter = new ConsoleReporter();
            MigratorCore.Reset();
            MigratorCore migrator = new MigratorCore(reporter);
            // Setting Cancel keeps Ctrl+C from ending the process at once; instead the migrator is
            // asked to abort, and the code below still waits on the reporter.
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                migrator.Abort();
            };
            migrator.Start();
            // This blocks until the migrator calls MigrationFinished on the reporter, so Stop is
            // only called after that.
            reporter.WaitForFinish();
            migrator.Stop();
            foreach (Statistics.MasterObjectStats stats in Statistics.Instance.Objects)
            {
                Tuple<int, int> count = stats.CountItems();
                // One Summary line is printed per object in the statistics, whatever the overall
                // result.
                Console.WriteLine(TextTranslator.Instance.Translate("Summary", stats.Address, stats.Status, count.Item1, count.Item2, stats.StatusMsg));
            }
            return reporter.Success ? 0 : 1;
        }

        private static List<string> Run(AsyncOperationBase operation)
        {
            // SyncOperation turns an exception of the operation into an entry of Errors, so this
            // returns errors instead of throwing; the list returned is the operation's own list.
            operation.SyncOperation();
            return operation.Errors;
        }

        private static List<string> VerifySource(List<string> users)
        {
            MigratorSettings settings = MigratorSettings.Instance;
            switch (settings.MigrationSource)
            {
                case MigrationSourceType.Exchange:
                    // The impersonation test uses the first user given, or the admin account when
                    // no user was given.
                    ExchangeImpersonificationTest test = new ExchangeImpersonificationTest(settings.ExchangeServerUrl, settings.ExchangeServerVersion,
                        settings.ExchangeServerImpersonificationType, settings.ExchangeServerTrustCertificate, settings.ExchangeServerAdminUsername, settings.ExchangeServerAdminPassword)
                    {
                        ImpersonificationEmail = users.FirstOrDefault() ?? settings.ExchangeServerAdminUsername
                    };
                    List<string> errors = Run(test);
                    // The test's own Error is added only when it reports no success; the errors
                    // collected by Run are kept as well.
                    if (!test.Success)
                    {
                        errors.Add(test.Error);
                    }
                    // LDAP settings are verified only when an LDAP location is configured.
                    if (!string.IsNullOrEmpty(settings.LdapLocation))
                    {
                        errors.AddRange(Run(new LdapVerifySettingsAsync()));
                    }
                    return errors;
                case MigrationSourceType.Office365:
                    return Run(new GraphVerifySettingsAsync(settings.Office365ClientId, settings.Office365ClientSecret, settings.Office365Tenant));
                case MigrationSourceType.Kerio:
                    return Run(new ImapVerifySettingsAsync());
                default:
                    return Run(new ZaltaVexTestAsync(true));
            }
        }

        private static AsyncOperationBase CreateFinder(List<string> users)
        {
            MigratorSettings settings = MigratorSettings.Instance;
            switch (settings.MigrationSource)
            {
                case MigrationSourceType.Exchange:
                    return new LdapFindUsersAndDomains(users.Count == 0 ? null : "(|" + string.Concat(users.Select(user => "(" + settings.LdapMailProperty + "=" + user + ")")) + ")");
                case MigrationSourceType.Office365:
                    return new GraphFindDomainsAndUsers(settings.Office365Tenant, settings.Office365ClientId, settings.Office365ClientSecret, users.Count == 0 ? null : users);
                case MigrationSourceType.Kerio:
                    return new KerioFindUsersAndDomains(users);
                default:
                    return new ZaltaVexFindUsersAndDomains(users);
            }
        }

        /// <summary>
        /// Per domain the users given, else the selection saved in the journal, else all found; the selection used is saved
        /// </summary>
        private static void SelectItems(List<string> users)
        {
            foreach (MigratedDomain domain in MigratorSettings.Instance.FoundDomains.Values)
            {
                List<string> selection = users.Where(user => user.EndsWith("@" + domain.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (selection.Count == 0)
                {
                    JournalSelectionLoad load = new JournalSelectionLoad(domain.Name);
                    load.SyncOperation();
                    // When the journal holds no selection, Selection is null and the empty list is
                    // kept, which then selects all items.
                    selection = load.Selection ?? selection;
                }
                // An empty selection takes every item of the domain; otherwise items are matched
                // on source address ignoring case, and given users not found in the domain select
                // nothing.
                List<MigratedItem> items = selection.Count == 0
                    ? domain.Items
                    : domain.Items.Where(item => selection.Contains(item.SourceAddress, StringComparer.OrdinalIgnoreCase)).ToList();
                items.ForEach(item => item.ForcedInitialMigration = MigratorSettings.Instance.ForcedInitialMigration);
                // Only items not already selected are appended, so a repeated call adds no
                // duplicates.
                domain.SelectedItems.AddRange(items.Except(domain.SelectedItems).ToList());
                // The saved list holds the addresses of the chosen items, not the arguments; after
                // a run with no users and no saved selection it holds every found address, which
                // later runs without users then reload.
                new JournalSelectionSave(domain.Name, items.Select(item => item.SourceAddress).ToList()).SyncOperation();
            }
        }
    }
}
