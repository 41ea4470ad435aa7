/*
 * Runs the console program once against two servers started from the zaltavex-source and
 * zaltavex-target samples. It then checks the target's data folder for accounts, list members,
 * mailbox files, documents, a subscription, the public folder, filter files and a server password
 * setting. The constructor writes settings.xml with both servers' ports and switches
 * PublicFoldersMigration from None to AllInOne. Dispose stops both servers.
 */
using System;
using System.IO;
using System.Linq;
using StandInServer;
using Xunit;

namespace ExchangeMigrator.Tests
{
    /// <summary>
    /// The start runs a whole migration from a ZaltaVex source into a ZaltaVex target, both stand-in servers made from the samples.
    /// </summary>
    public class MigrationTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "em-migration-" + Path.GetRandomFileName());
        private readonly Server m_source;
        private readonly Server m_target;

        public MigrationTests()
        {
            m_source = StandIns.Start("zaltavex-source", m_folder);
            m_target = StandIns.Start("zaltavex-target", m_folder);
            string settings = StandIns.WriteZaltaVexSettings(m_folder, m_source, m_target);
            // This is a plain text replace, so it takes effect only if the example settings hold
            // that element with exactly None as its value.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace(">None</PublicFoldersMigration>", ">AllInOne</PublicFoldersMigration>"));
        }

        /// <summary>
        /// Lists every file under the user's folder in the target's zaltavex data, at any depth,
        /// and leaves out names starting with a dot so they are not counted.
        /// </summary>
        private string[] TargetMailbox(string user)
        {
            return Directory.GetFiles(Path.Combine(m_target.DataDir, "zaltavex", user), "*.*", SearchOption.AllDirectories)
                .Where(file => !Path.GetFileName(file).StartsWith(".")).ToArray();
        }

        [Fact]
        public void ZaltaVexMailboxesAccountsAndListsReachTheTarget()
        {
            Assert.Equal(0, StartTests.RunProgram(Path.Combine(m_folder, "run"), Path.Combine(m_folder, "settings.xml"), out string output));

            Assert.Contains("alice@example.com: Successful, 6 items, 0 failed", output);
            string accounts = Path.Combine(m_target.DataDir, "zaltavex-server", "domains", "example.com", "accounts");
            // The seven account folder names are sorted, so the comparison does not depend on the
            // order the file system returns directories.
            Assert.Equal(new[] { "alice", "bob", "relay", "room1", "sales", "shared", "staff" }, Directory.GetDirectories(accounts).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Contains("bob@example.com", File.ReadAllText(Path.Combine(accounts, "sales", "members.txt")));
            string[] mailbox = TargetMailbox("alice@example.com");
            Assert.Equal(3, mailbox.Count(file => file.EndsWith(".eml")));
            Assert.Single(mailbox, file => file.Contains(Path.Combine("INBOX", "Projects")));
            Assert.Single(mailbox, file => file.EndsWith(".vcf"));
            Assert.Single(mailbox, file => file.EndsWith(".ics"));
            // the document with its revision, and bob's subscription to the folder alice shares with him
            Assert.Single(mailbox, file => file.EndsWith(".doc.xml"));
            // Revisions sit beside the document with .rev. in their names, and .params files
            // sharing that name are kept out of the count.
            Assert.Single(mailbox, file => file.Contains(".doc.xml.rev.") && !file.EndsWith(".params"));
            Assert.Equal("~alice@example.com/Team", File.ReadAllText(Path.Combine(accounts, "bob", "subscriptions.txt")).Trim());
            // the public folder (a groupware-shared group), the rule and domain config files, the target's password policy restored
            Assert.Single(TargetMailbox("shared@example.com"), file => file.EndsWith(".eml"));
            string server = Path.Combine(m_target.DataDir, "zaltavex-server");
            Assert.True(File.Exists(Path.Combine(server, "mail", "example.com", "alice", "filter.dat")) && File.Exists(Path.Combine(server, "config", "example.com", "filter.dat")));
            Assert.Contains("c_accounts_policies_pass_enable=1", File.ReadAllText(Path.Combine(server, "server.txt")));
        }

        public void Dispose()
        {
            m_source.Dispose();
            m_target.Dispose();
        }
    }
}
