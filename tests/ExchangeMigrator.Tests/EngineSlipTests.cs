/*
 * Runs three checks, each through the code that does the work: a full program run from a source
 * IMAP server into the target, a collection enumerated twice, and a content-filter update sent
 * through the target's HTTP API. xUnit builds a new instance for each test, so the constructor
 * starts a fresh target server in a new temporary folder, and Dispose stops it and deletes the
 * folder. The size-limit test also starts its own source server in the same folder and writes
 * settings that point the run from that source to the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandInServer;
using Xunit;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.Items;
using Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi;

namespace ExchangeMigrator.Tests
{
    /// <summary>
    /// Slips mended on the jobs' paths (engine, IMAP, target), each through the code that runs it.
    /// </summary>
    public class EngineSlipTests : IDisposable
    {
        /// <summary>
        /// The random name keeps concurrent or leftover runs apart; every server started by
        /// StandIns.Start and the program's run folder sit below it.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "em-slips-" + Path.GetRandomFileName());
        private readonly Server m_target;

        public EngineSlipTests()
        {
            m_target = StandIns.Start("zaltavex-target", m_folder);
        }

        public void Dispose()
        {
            m_target.Dispose();
            // Deletes recursively, so the data folders of every server started below m_folder and
            // the run folder go with it.
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void SizeLimitCountsAnImapMessageOnce()
        {
            // 700 KB under a 1 MB limit: RFC822.SIZE and the sizes of its parts added up came to 1.4 MB, and the message was skipped
            using (Server source = StandIns.Start("zaltavex-source", m_folder))
            {
                // Writes a raw single-part message straight into the source mailbox's INBOX; the
                // body is 700 * 1024 = 716,800 'x' characters plus the headers.
                File.WriteAllText(Path.Combine(source.DataDir, "zaltavex", "alice@example.com", "INBOX", "3.eml"),
                    "From: bob@example.com\r\nTo: alice@example.com\r\nSubject: Big\r\nMessage-ID: <big@example.com>\r\n\r\n" + new string('x', 700 * 1024) + "\r\n");
                string settings = StandIns.WriteZaltaVexSettings(m_folder, source, m_target);
                // Lowers the limit from 100 to 1 by plain text replacement; if the written
                // settings no longer hold that exact element, the replace changes nothing and the
                // limit is not exercised.
                File.WriteAllText(settings, File.ReadAllText(settings).Replace(">100</MessageSizeLimit>", ">1</MessageSizeLimit>"));

                // Exit code 0 is required; the arguments are the settings path followed by the one
                // mailbox to migrate.
                Assert.Equal(0, StartTests.RunProgram(Path.Combine(m_folder, "run"), settings + " alice@example.com", out string output));

                // Passes only if some .eml file in the target INBOX holds the big message, so it
                // was copied rather than skipped as too large.
                Assert.Contains(Directory.GetFiles(Path.Combine(m_target.DataDir, "zaltavex", "alice@example.com", "INBOX"), "*.eml"),
                    file => File.ReadAllText(file).Contains("Subject: Big"));
            }
        }

        [Fact]
        public void ChangeCollectionIsEnumeratedAgain()
        {
            // One deleted item is added by id, so every full enumeration should yield exactly one
            // entry.
            var changes = new ItemChangeCollectionBase<IItem>();
            changes.AddDeletedItem("1");

            // The two identical asserts are the check: a collection that could be enumerated only
            // once would give one item the first time and none the second.
            Assert.Single(changes);
            Assert.Single(changes);
        }

        [Fact]
        public void DeletingRuleSendsItsMessageAction()
        {
            // Points the API clients at the target server's HTTP port; the domain and the account
            // are created first because the rule file is looked for under that account's folder.
            var credentials = new LoginCredentials { Hostname = "127.0.0.1", HttpPort = m_target.HttpPort, Username = "admin@example.com", Password = "secret" };
            Assert.True(new ZaltaVexDomain(credentials).CreateDomain(new MigratedDomain("example.com", "", null)));
            var user = new MigratedUser("jane@example.com", "jane@example.com", null, new List<string> { "jane@example.com" }, "Jane", "", null) { Password = "pa55word" };
            Assert.True(new ZaltaVexAccount(credentials, delegate { }).CreateAccount(user));
            user.ContentFilter = new ZaltaVexContentFilter();
            // One active filter whose action is to delete; the stored rule is expected to carry
            // messageaction 1.
            user.ContentFilter.FilterList.Add(new ZaltaVexContentFilter.Filter { Active = 1, Title = "Junk", Delete = 1 });

            using (var client = ZaltaVexClient.ConnectAndLogin(credentials))
            {
                // The using block ends the client session before the rules folder is read.
                client.UpdateContentFilter(user);
            }

            string rules = Path.Combine(m_target.DataDir, "zaltavex-server", "domains", "example.com", "accounts", "jane", "rules");
            // Single() also requires that exactly one rule file was written.
            Assert.Contains("<messageaction>1</messageaction>", File.ReadAllText(Directory.GetFiles(rules).Single()));
        }
    }
}
