/*
 * RunProgram starts the console program as a separate process. It copies every file of the test
 * output folder into a working folder, runs ExchangeMigratorConsole.exe there under mono with the
 * given arguments, and returns the exit code with standard output followed by standard error. The
 * assembly attribute runs tests one at a time, since they use the Logger, MigratorSettings and
 * JournalOperator singletons.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExchangeMigrator.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Runs the program from its start as a user would, in a folder of its own, and returns its exit code.
        /// </summary>
        internal static int RunProgram(string folder, string arguments, out string output)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(System.AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            }
            var start = new ProcessStartInfo("mono", "ExchangeMigratorConsole.exe " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to its end,
                // so neither pipe can fill up and block the child process.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void StartWritesItsLogAndStops()
        {
            string folder = Path.Combine(Path.GetTempPath(), "em-start-" + Path.GetRandomFileName());
            int exitCode = RunProgram(folder, "", out string output);

            // With no arguments the program must print its usage and exit with 2, yet still write
            // its start line to a log under Logs.
            Assert.Equal(2, exitCode);
            Assert.Contains("Usage:", output);
            string log = Directory.GetFiles(Path.Combine(folder, "Logs"), "all.txt", SearchOption.AllDirectories).Single();
            Assert.Contains("<Application> Exchange Migrator started", File.ReadAllText(log));
        }
    }
}
