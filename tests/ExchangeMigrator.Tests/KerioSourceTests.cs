using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using StandInServer;
using Xunit;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Items.Enums;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.IMAP;
using Zaltavex.ExchangeMigratorLib.KerioConnect;

namespace ExchangeMigrator.Tests
{
    /// <summary>
    /// The Kerio Connect source as the start joins it: the settings test, discovery over the admin API, and a whole
    /// migration from the Kerio sample stand-in into the ZaltaVex target stand-in.
    /// </summary>
    public class KerioSourceTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "em-kerio-" + Path.GetRandomFileName());
        private readonly Server m_source;
        /// <summary>
        /// Stays null unless a test starts a target, which is why Dispose uses the null-conditional
        /// call.
        /// </summary>
        private Server m_target;

        public KerioSourceTests()
        {
            m_source = StandIns.Start("kerio-source", m_folder);
            // Target ports are 0 here because no target runs yet; tests that migrate call
            // WriteSettings again once the target has started.
            WriteSettings(0, 0);
        }

        public void Dispose()
        {
            // The servers are stopped before the folder they write into is deleted.
            m_source.Dispose();
            m_target?.Dispose();
            Directory.Delete(m_folder, true);
        }

        private string SettingsFile => Path.Combine(m_folder, "settings.xml");

        private void WriteSettings(int targetImapPort, int targetHttpPort)
        {
            // Each Replace matches a ">value<" fragment, so only element content changes and not
            // similar text elsewhere. The source becomes Kerio, public folders migrate as
            // AllInOne, and the example's four port values are swapped for the source's Kerio IMAP
            // and HTTP ports and the given target ports.
            string settings = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.example.xml"))
                .Replace(">ZaltaVex</MigrationSource>", ">Kerio</MigrationSource>").Replace(">None</PublicFoldersMigration>", ">AllInOne</PublicFoldersMigration>")
                .Replace(">10993<", ">" + m_source.KerioImapPort + "<").Replace(">10080<", ">" + m_source.HttpPort + "<")
                .Replace(">10243<", ">" + targetImapPort + "<").Replace(">10280<", ">" + targetHttpPort + "<");
            File.WriteAllText(SettingsFile, settings);
            // Loading replaces MigratorSettings.Instance, which every class under test reads;
            // after this, edits to the file have no effect until Load runs again.
            MigratorSettings.Load(SettingsFile);
        }

        private string KerioFile(params string[] parts) => Path.Combine(new[] { m_source.DataDir, "kerio" }.Concat(parts).ToArray());

        [Fact]
        public void SettingsTestAndDiscoveryFailOnWrongPasswords()
        {
            // With the unmodified example credentials, the check must report no errors.
            var test = new ImapVerifySettingsAsync();
            test.SyncOperation();
            Assert.Empty(test.Errors);

            // Changing the loaded instance is enough, without rewriting the file. Both passwords
            // are wrong, so the IMAP master check and the admin API login fail separately.
            MigratorSettings.Instance.ImapMasterPassword = "wrong";
            MigratorSettings.Instance.KerioAdminPassword = "wrong";
            test = new ImapVerifySettingsAsync();
            test.SyncOperation();
            Assert.Equal(new List<string> { "Master authentication failed" }, test.Errors);
            var finder = new KerioFindUsersAndDomains(new List<string>());
            finder.SyncOperation();
            Assert.Contains("Login to the Kerio Admin API", finder.Errors.Single());
        }

        [Fact]
        public void DiscoveryFindsEveryKindAcrossExpiredSessions()
        {
            File.WriteAllText(KerioFile("admin.txt"), "admin secret 3\n"); // a session serves three calls, then KerioApi logs in again
            var finder = new KerioFindUsersAndDomains(new List<string>());
            finder.SyncOperation();

            Assert.Empty(finder.Errors);
            // Discovery files every account of the domain under FoundDomains, with room resources,
            // static routes and list membership recorded alongside.
            List<MigratedItem> items = MigratorSettings.Instance.FoundDomains["example.com"].Items;
            Assert.Equal(new[] { "alice@example.com", "bob@example.com", "info@example.com", "room1@example.com", "sales@example.com", "staff@example.com" },
                items.Select(item => item.SourceAddress).OrderBy(a => a));
            Assert.Equal(MigratedItemType.RoomResource, items.Single(item => item.SourceAddress == "room1@example.com").Type);
            Assert.Equal("alice@example.com", items.OfType<MigratedStaticRoute>().Single().SaveTo);
            Assert.Equal(new List<string> { "alice@example.com", "bob@example.com" }, MigratorSettings.Instance.MailingListMemberList["sales@example.com"]);
            // UserResult: publishInGal fills the GAL, effectiveRole.publicFolderRight names who reads the public folders
            Assert.Equal(new[] { "alice@example.com" }, MigratorSettings.Instance.KerioGalMembers["example.com"]);
            Assert.Equal("alice", MigratorSettings.Instance.KerioPublicFolderAdminList["example.com"]);

            // Settings are reloaded before a pass limited to one address, which must then report
            // only bob.
            MigratorSettings.Load(SettingsFile);
            finder = new KerioFindUsersAndDomains(new List<string> { "bob@example.com" });
            finder.SyncOperation();
            Assert.Equal(new[] { "bob@example.com" }, MigratorSettings.Instance.FoundDomains["example.com"].Items.Select(item => item.SourceAddress));
        }

        private IwImapClient ConnectMaster()
        {
            // Master authentication with the admin password lets one connection act for any
            // mailbox through ImapService.Impersonate.
            var client = new IwImapClient(IwImapClient.ETargetType.Kerio, "127.0.0.1", m_source.KerioImapPort, false, false)
            {
                AuthType = IwImapClient.AuthenticationType.MasterAuth,
                Password = "secret"
            };
            // The && short-circuits, so Login runs only after a successful Connect.
            Assert.True(client.Connect() && client.Login());
            return client;
        }

        [Fact]
        public void ImpersonationChecksTheDomainAndReadsPublicFoldersAsTheirAdmin()
        {
            new KerioFindUsersAndDomains(new List<string>()).SyncOperation();
            IwImapClient client = ConnectMaster();
            using (var service = new ImapService(client))
            {
                // Both an address in a domain discovery did not find and a bare name without a
                // domain are rejected.
                Assert.Throws<ArgumentException>(() => service.Impersonate(ConnectingIdType.SmtpAddress, "alice@unknown.example"));
                Assert.Throws<ArgumentException>(() => service.Impersonate(ConnectingIdType.SmtpAddress, "alice"));
                // The public folders account resolves to its admin, alice, as recorded by
                // discovery, so that user's session reads the public folders.
                service.Impersonate(ConnectingIdType.SmtpAddress, "keriopublicfolders@example.com");
                Assert.Equal("alice@example.com", service.ImpersonatedUser);
                Assert.Single(service.ExplorePublicFolders());

                // a renamed public folder keeps the public folder form of its id
                ImapFolder calendar = service.GetFolder("Public Folders/Company Calendar");
                // Public folder ids take the form domain/PublicFolders/name, and a rename must
                // rebuild the id in the same form.
                Assert.Equal("example.com/PublicFolders/Company Calendar", calendar.Id);
                Assert.True(client.RenameFolder(calendar, "Party Calendar"));
                Assert.Equal("example.com/PublicFolders/Party Calendar", calendar.Id);
            }
        }

        [Fact]
        public void ContactPhotoSpreadOverLinesAndGroupedLinesStayWhole()
        {
            // 120 bytes encode to 160 base64 characters, split below into a 76-character line and
            // an 84-character line. The vCard refers to the image by cid, so the reader must join
            // both lines and embed the photo inline.
            string photo = Convert.ToBase64String(Enumerable.Range(0, 120).Select(i => (byte)i).ToArray());
            File.WriteAllText(KerioFile("alice@example.com", "Contacts", "3.eml"), "Subject: Carol\r\nContent-Type: multipart/related; boundary=\"c1\"\r\n\r\n"
                + "--c1\r\nContent-Type: text/vcard\r\n\r\nBEGIN:VCARD\r\nVERSION:3.0\r\nFN:Carol\r\nitem1.EMAIL:carol@example.com\r\nPHOTO;VALUE=URI:cid:carol-photo\r\nEND:VCARD\r\n"
                + "--c1\r\nContent-Type: image/jpeg\r\nContent-ID: <carol-photo>\r\nContent-Transfer-Encoding: base64\r\n\r\n"
                + photo.Substring(0, 76) + "\r\n" + photo.Substring(76) + "\r\n--c1--\r\n");
            new KerioFindUsersAndDomains(new List<string>()).SyncOperation();
            IwImapClient client = ConnectMaster();
            using (var service = new ImapService(client))
            {
                service.Impersonate(ConnectingIdType.SmtpAddress, "alice@example.com");
                ImapFolder contacts = service.GetFolder("Contacts");
                string carol = contacts.SyncItems(null).Select(change => (ImapGroupwareItem)change.Item).Single(item => item.Subject == "Carol").GetVersit();
                // Removing CRLF-plus-space undoes line folding, so a folded PHOTO line can be
                // compared with the unbroken base64.
                Assert.Contains("PHOTO;ENCODING=B;TYPE=image/jpeg:" + photo + "\r\n", carol.Replace("\r\n ", ""));
                Assert.Contains("item1.EMAIL:carol@example.com", carol);
            }
        }

        [Fact]
        public void ArchiveKeepsMessagesOfTheSameTime()
        {
            // The target is started only here and in the full migration test; the settings are
            // then rewritten with its ports.
            m_target = StandIns.Start("zaltavex-target", m_folder);
            WriteSettings(m_target.ZaltaVexImapPort, m_target.HttpPort);
            new Zaltavex.ExchangeMigratorLib.Com.Access.ZaltaVexTestAsync(false).SyncOperation(); // the server's version and archive path
            var archive = new Zaltavex.ExchangeMigratorLib.ZaltaVex.ArchiveFolder(MigratorSettings.Instance.ZaltavexServerArchivePath + "/example.com/alice/INBOX");
            // Both appends use the same timestamp; finding two .imap files proves the second
            // message did not replace the first.
            var created = new DateTime(2025, 1, 9, 8, 0, 0);
            Assert.True(archive.AppendMessage(System.Text.Encoding.ASCII.GetBytes("Subject: one\r\n\r\none\r\n"), out _, out _, new List<string>(), created));
            Assert.True(archive.AppendMessage(System.Text.Encoding.ASCII.GetBytes("Subject: two\r\n\r\ntwo\r\n"), out _, out _, new List<string>(), created));
            Assert.Equal(2, Directory.GetFiles(m_target.DataDir, "*.imap", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void KerioMailboxesAccountsAndPublicFoldersReachTheTarget()
        {
            m_target = StandIns.Start("zaltavex-target", m_folder);
            WriteSettings(m_target.ZaltaVexImapPort, m_target.HttpPort);

            // Runs the whole program with the settings file and captures its output; exit code 0
            // is required.
            Assert.Equal(0, StartTests.RunProgram(Path.Combine(m_folder, "run"), SettingsFile, out string output));

            Assert.Contains("alice@example.com: Successful, 7 items, 0 failed", output);
            Assert.Contains("keriopublicfolders@example.com: Successful, 1 items, 0 failed", output);
            string accounts = Path.Combine(m_target.DataDir, "zaltavex-server", "domains", "example.com", "accounts");
            // Every discovered address, plus the public folders account, becomes an account
            // directory on the target.
            Assert.Equal(new[] { "alice", "bob", "info", "keriopublicfolders", "room1", "sales", "staff" }, Directory.GetDirectories(accounts).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Contains("bob@example.com", File.ReadAllText(Path.Combine(accounts, "staff", "members.txt")));
            Assert.Contains("bob@example.com", File.ReadAllText(Path.Combine(accounts, "sales", "members.txt")));
            string vcard = File.ReadAllText(Path.Combine(accounts, "alice", "vcard.vcf"));
            Assert.Contains("ORG:Example Inc.;Engineering", vcard);
            Assert.Contains("PHOTO:data:image/jpeg;base64,", vcard);

            // Reads every item file in a target folder, skipping files whose names start with a
            // dot.
            Func<string, string, string[]> items = (mailbox, folder) => Directory.GetFiles(Path.Combine(m_target.DataDir, "zaltavex", mailbox, folder))
                .Where(file => !Path.GetFileName(file).StartsWith(".")).Select(File.ReadAllText).ToArray();
            Assert.Single(items("alice@example.com", "INBOX"));
            Assert.Single(items("alice@example.com", "Sent"));
            // the event keeps its own attachment, not its versit part; the distribution list and the contact photo are bent
            string calendar = items("alice@example.com", "Calendar").Single();
            Assert.Contains("X-FILENAME=agenda.txt", calendar);
            Assert.DoesNotContain("X-FILENAME=event.ics", calendar);
            string[] contacts = items("alice@example.com", "Contacts");
            // A Kerio distribution list must arrive as a vCard group whose members are given as
            // mailto: entries.
            Assert.Single(contacts, card => card.Contains("KIND:group") && card.Contains("MEMBER;CN=Bob Example:mailto:bob@example.com"));
            Assert.Single(contacts, card => card.Contains("PHOTO;ENCODING=B;TYPE=image/jpeg:/9j/"));
            Assert.Contains("BEGIN:VTODO", items("alice@example.com", "Tasks").Single());
            Assert.Contains("BODY:1234", items("alice@example.com", "Notes").Single());
            Assert.Contains("SUMMARY:Company party", items("keriopublicfolders@example.com", "Company Calendar").Single());
        }
    }
}
