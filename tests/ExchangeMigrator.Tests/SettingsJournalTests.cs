/*
 * Tests the start's settings checks through the console program, and the journal in process
 * through the JournalOperator singleton. Records written before Close must read back after Open of
 * the same folder, and a saved domain selection must survive reopening. A DateTimeBlock step is
 * also checked. Each journal test opens and closes the singleton itself and leaves it closed.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorJournal.Enums;
using Zaltavex.ExchangeMigratorJournal.Utils;

namespace ExchangeMigrator.Tests
{
    public class SettingsJournalTests
    {
        [Fact]
        public void StartLoadsTheSettingsFileAndOpensTheJournal()
        {
            string folder = Path.Combine(Path.GetTempPath(), "em-settings-" + Path.GetRandomFileName());
            // The settings name a ZaltaVex source on port 1 of the local host, and the run is
            // expected to fail with exit code 1 after it has created the journal in the working
            // folder.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(folder).FullName, "closed.xml"), "<MigratorSettings><MigrationSource>ZaltaVex</MigrationSource><ZaltavexSourceLocation>127.0.0.1</ZaltavexSourceLocation><ZaltavexSourceHttpPort>1</ZaltavexSourceHttpPort></MigratorSettings>");
            Assert.Equal(1, StartTests.RunProgram(folder, "closed.xml", out string output));
            Assert.Contains("Journal: " + Path.Combine(folder, "Journal"), output);
            Assert.True(File.Exists(Path.Combine(folder, "Journal", "journal.txt")));

            Assert.Equal(1, StartTests.RunProgram(folder, "missing.xml", out output));
            Assert.Contains("Settings file not found: missing.xml", output);

            // ItemQueueLength holds text that is not a number, which the start reports as a
            // malformed file.
            File.WriteAllText(Path.Combine(folder, "bad.xml"), "<MigratorSettings><ItemQueueLength>many</ItemQueueLength></MigratorSettings>");
            Assert.Equal(1, StartTests.RunProgram(folder, "bad.xml", out output));
            Assert.Contains("Settings file bad.xml is malformed", output);
        }

        [Fact]
        public void JournalKeepsItsRecordsAcrossCloseAndReopen()
        {
            string folder = Path.Combine(Path.GetTempPath(), "em-journal-" + Path.GetRandomFileName());
            JournalOperator journal = JournalOperator.Instance;
            journal.Open(folder);
            journal.AddUser("anna@example.com");
            // The sync state contains a tab, and it must come back unchanged after reopening.
            journal.SetFolderSyncState("anna@example.com", "hierarchy\tstate");
            journal.AddFolder("anna@example.com", "F1", "Inbox/Projects");
            journal.UpdateFolderSyncState("anna@example.com", "F1", "items-1");
            journal.SetItem("anna@example.com", "F1", "7", "oid-7", ItemState.SUCCEED);
            // A failed item is stored with an empty oid and shows up both in GetFailedItemList and
            // in the folder's id list.
            journal.SetItem("anna@example.com", "F1", "8", "", ItemState.FAILED);
            journal.SetItem("anna@example.com", "F1", "9", "oid-9", ItemState.SUCCEED);
            // Item 9 is deleted after it was set, so after reopening only ids 7 and 8 are listed.
            journal.DeleteItem("anna@example.com", "F1", "9");
            journal.AddRevision("F1", "7", "r1", "t1");
            journal.AddSubscribed("anna@example.com", "Shared/Team");
            journal.FolderPermissionsUpdated("F1");
            journal.AddMailingList("team@example.com");
            journal.Close();

            journal.Open(folder);
            Assert.True(journal.UserExists("anna@example.com"));
            Assert.Equal("hierarchy\tstate", journal.GetUserFolderSyncState("anna@example.com"));
            Assert.Equal(new List<string> { "F1" }, journal.GetUserFolderList("anna@example.com"));
            Assert.Equal("items-1", journal.GetFolderSyncState("anna@example.com", "F1"));
            Assert.Equal("oid-7", journal.GetItemOid("anna@example.com", "F1", "7"));
            Assert.Equal(new Dictionary<string, string> { { "8", "" } }, journal.GetFailedItemList("anna@example.com", "F1"));
            Assert.Equal(new List<string> { "7", "8" }, journal.GetAllFolderItemIdList("anna@example.com", "F1"));
            Assert.Equal("t1", journal.GetRevisionMap("F1", "7")["r1"]);
            Assert.Contains("Shared/Team", journal.GetAlreadySubscribed("anna@example.com"));
            Assert.True(journal.WereFolderPermissionsUpdated("F1"));
            Assert.True(journal.MailingListExists("team@example.com"));

            // DeleteUser takes the user's folder items with it, and after reopening F1 has no item
            // ids left.
            journal.DeleteUser("anna@example.com");
            journal.Close();
            journal.Open(folder);
            Assert.False(journal.UserExists("anna@example.com"));
            Assert.Empty(journal.GetAllFolderItemIdList("anna@example.com", "F1"));
            journal.Close();
        }

        [Fact]
        public async System.Threading.Tasks.Task SavedSelectionComesBackAfterReopen()
        {
            string folder = Path.Combine(Path.GetTempPath(), "em-selection-" + Path.GetRandomFileName());
            JournalOperator.Instance.Open(folder);
            var save = new JournalSelectionSave("example.com", new List<string> { "anna", "bob" });
            save.SyncOperation();
            Assert.Empty(save.Errors);
            JournalOperator.Instance.Close();

            JournalOperator.Instance.Open(folder);
            var load = new JournalSelectionLoad("example.com");
            // Awaiting StartOperation and calling SyncOperation both set Selection, while a domain
            // that was never saved leaves it null.
            await load.StartOperation();
            var other = new JournalSelectionLoad("other.com");
            other.SyncOperation();
            JournalOperator.Instance.Close();

            Assert.Equal(new List<string> { "anna", "bob" }, load.Selection);
            Assert.Null(other.Selection);
        }

        [Fact]
        public void DateTimeBlockOfAFullYearEndsAtItsLastMoment()
        {
            // From a start in March 2020 the next block is the whole of 2021, ending one
            // millisecond before 2022 begins.
            var block = new DateTimeBlock(new System.DateTime(2020, 3, 1));
            var year = block.GenerateNextBlock();
            Assert.Equal(new System.DateTime(2021, 1, 1), year.Item1);
            Assert.Equal(new System.DateTime(2021, 12, 31, 23, 59, 59, 999), year.Item2);
        }
    }
}
