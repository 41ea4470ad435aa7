/*
 * Drives the shared Logger singleton through a level filter, a memory log that is later joined by
 * a file log, size rotation and a reopen of the same file, then reads every all.txt* file in a
 * temporary folder. Rotation and level are set to 0 and Trace at the end, because the instance is
 * shared with the other tests.
 */
using System.IO;
using Xunit;
using Zaltavex.ZaltavexUtils.Log;

namespace ExchangeMigrator.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LevelFilterAndRotationBySize()
        {
            string folder = Path.Combine(Path.GetTempPath(), "em-log-" + Path.GetRandomFileName());
            var log = new Logger.Helper("Test");
            Logger.Instance.RotateBySize = 400;
            Logger.Instance.SetLogLevel(LogLevel.Warning);
            // Lines written while only the memory log exists are expected in the file once
            // CreateLog opens it, as the "kept in memory" assertion checks.
            Logger.Instance.CreateMemoryLog();
            Logger.Instance.Open();
            log.WriteLog(LogLevel.ERROR, "kept in memory");
            log.WriteByteLog("bytes before the file log", new byte[] { 1 });
            Logger.Instance.CreateLog(folder, "all.txt");
            log.WriteLog(LogLevel.DEBUG, "below the level");
            for (int i = 0; i < 10; i++)
            {
                log.WriteLog(LogLevel.Warn, "message " + i);
            }
            Logger.Instance.Close();
            // The same file name is created again after Close, and the last lines of both rounds
            // must be found among the all.txt* files.
            Logger.Instance.CreateLog(folder, "all.txt");
            for (int i = 0; i < 10; i++)
            {
                log.WriteLog(LogLevel.Warn, "again " + i);
            }
            Logger.Instance.Close();
            Logger.Instance.RotateBySize = 0;
            Logger.Instance.SetLogLevel(LogLevel.Trace);

            // The pattern expression binds files for the count assertion, ConvertAll reads each
            // rotated file, and Concat joins them, so a message is found whichever file it landed
            // in.
            string all = string.Concat(Directory.GetFiles(folder, "all.txt*") is var files ? System.Array.ConvertAll(files, File.ReadAllText) : null);
            Assert.True(files.Length > 1);
            Assert.Contains("kept in memory", all);
            Assert.Contains("message 9", all);
            Assert.Contains("again 9", all);
            Assert.DoesNotContain("below the level", all);
        }
    }
}
