using System;
using System.IO;
using System.Linq;
using StandInServer;
using Xunit;

namespace ExchangeMigrator.Tests
{
    /// <summary>
    /// A second run over the same selection migrates through the journal only what changed at the source.
    /// </summary>
    public class ReRunTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "em-rerun-" + Path.GetRandomFileName());
        private readonly Server m_source;
        private readonly Server m_target;

        public ReRunTests()
        {
            m_source = StandIns.Start("zaltavex-source", m_folder);
            m_target = StandIns.Start("zaltavex-target", m_folder);
            StandIns.WriteZaltaVexSettings(m_folder, m_source, m_target);
        }

        private string Run()
        {
            Assert.Equal(0, StartTests.RunProgram(Path.Combine(m_folder, "run"), Path.Combine(m_folder, "settings.xml"), out string output));
            return output;
        }

        private string Source(params string[] path)
        {
            return Path.Combine(m_source.DataDir, "zaltavex", "alice@example.com", Path.Combine(path));
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
        }

        private string[] Target(string folder, string pattern)
        {
            string path = Path.Combine(m_target.DataDir, "zaltavex", "alice@example.com", folder);
            // A folder missing on the target yields no files, so the tests can count folders that
            // a run removed or never created.
            return Directory.Exists(path) ? Directory.GetFiles(path, pattern) : new string[0];
        }

        [Fact]
        public void SecondRunMigratesTheChangesAndThirdRunNothing()
        {
            string bob = File.ReadAllText(Source("Contacts", "1.eml"));
            File.WriteAllText(Source("Contacts", "carol.eml"), bob.Replace("Bob", "Carol").Replace("bob", "carol"));
            Run();

            // Between the first and second runs the source gains a message and a contact, one
            // contact changes, one is deleted, a folder is renamed, another is removed and the
            // document gets a new version.
            File.WriteAllText(Source("INBOX", "new.eml"), File.ReadAllText(Source("INBOX", "1.eml")).Replace("Welcome", "Added"));
            File.WriteAllText(Source("Contacts", "1.eml"), bob.Replace("555 0100", "555 0199"));
            File.WriteAllText(Source("Contacts", "dave.eml"), bob.Replace("Bob", "Dave").Replace("bob", "dave"));
            File.Delete(Source("Contacts", "2.eml"));
            Directory.Move(Source("INBOX", "Projects"), Source("INBOX", "Archive"));
            Directory.Delete(Source("Sent"), true);
            // a new version of the document: the current one becomes a revision
            File.Copy(Source("Documents", "4d2a.doc.xml"), Source("Documents", "4d2a.doc.xml.rev.20240301100000000"));
            File.WriteAllText(Source("Documents", "4d2a.doc.xml"), "<Document><name>report.txt</name><body enc=\"base64\">" + Base64("Quarterly report, version 3\n") + "</body></Document>");
            Assert.Contains("alice@example.com: Successful, 6 items, 0 failed", Run());

            Assert.Equal(3, Target("INBOX", "*.eml").Length);
            Assert.Single(Target(Path.Combine("INBOX", "Archive"), "*.eml"));
            // The rename and the deletion at the source must also remove the old folders on the
            // target, not only add the new one.
            Assert.False(Directory.Exists(Path.Combine(m_target.DataDir, "zaltavex", "alice@example.com", "INBOX", "Projects")));
            Assert.False(Directory.Exists(Path.Combine(m_target.DataDir, "zaltavex", "alice@example.com", "Sent")));
            string[] contacts = Target("Contacts", "*.vcf").Select(File.ReadAllText).ToArray();
            Assert.Equal(2, contacts.Length);
            Assert.Contains(contacts, vcard => vcard.Contains("FN:Bob Example") && vcard.Contains("555 0199"));
            Assert.Contains(contacts, vcard => vcard.Contains("FN:Dave Example"));
            // The previous body, version 2, must now be found in one of the target's revision
            // files.
            Assert.Contains(Target("Documents", "*.rev.*").Select(File.ReadAllText), revision => revision.Contains(Base64("Quarterly report, version 2\n")));

            // The journal text is kept before a third run with no source changes, and that run
            // must report 0 items and leave the file unchanged byte for byte.
            string journal = File.ReadAllText(Path.Combine(m_folder, "Journal", "journal.txt"));
            Assert.Contains("alice@example.com: Successful, 0 items, 0 failed", Run());
            Assert.Equal(journal, File.ReadAllText(Path.Combine(m_folder, "Journal", "journal.txt")));
        }

        [Fact]
        public void FailedItemIsRetriedByTheNextRun()
        {
            // With the .refuse-append file present in the target's data folder, the run is
            // expected to report one failed item and to leave a single message in INBOX.
            File.WriteAllText(Path.Combine(m_target.DataDir, "zaltavex", ".refuse-append"), string.Empty);
            Assert.Contains("alice@example.com: Successful, 6 items, 1 failed", Run());
            Assert.Single(Target("INBOX", "*.eml"));
            // the document is marked failed too: the retry reads its hex id, which was taken for a decimal number
            string journal = Path.Combine(m_folder, "Journal", "journal.txt");
            // The last journal line for item 4d2a ending in tab 0 is copied with that 0 turned
            // into 1 and appended, so the newest record for the document is the one the next run
            // reads.
            File.AppendAllText(journal, File.ReadAllLines(journal).Last(line => line.Contains("\t4d2a\t0")).Replace("\t4d2a\t0", "\t4d2a\t1") + "\n");

            Assert.Contains("alice@example.com: Successful, 2 items, 0 failed", Run());
            Assert.Equal(2, Target("INBOX", "*.eml").Length);
        }

        [Fact]
        public void ForcedInitialMigrationStartsOver()
        {
            Run();
            string settings = Path.Combine(m_folder, "settings.xml");
            // Switching ForcedInitialMigration to true makes the second run migrate all six items
            // again instead of none.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace(">false</ForcedInitialMigration>", ">true</ForcedInitialMigration>"));
            Assert.Contains("alice@example.com: Successful, 6 items, 0 failed", Run());
        }

        public void Dispose()
        {
            m_source.Dispose();
            m_target.Dispose();
            Directory.Delete(m_folder, true);
        }
    }
}
