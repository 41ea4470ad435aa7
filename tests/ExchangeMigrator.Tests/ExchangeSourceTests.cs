/*
 * Tests the Exchange migration source end to end: the settings check at start-up, LDAP discovery,
 * and whole migrations from the sample EWS mailboxes into the target server. The constructor
 * copies the sample mailbox tree into a temporary folder, starts slapd on a free port through a
 * shell script and starts the target server. It then writes a settings file made from
 * settings.example.xml by text replacement, so that each endpoint points at these local services,
 * and loads it into MigratorSettings. Dispose stops slapd and the target, clears the domains that
 * the shared MigratorSettings.Instance keeps between tests, and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using StandInServer;
using Xunit;
using Zaltavex.ExchangeMigratorDefs.Items.Enums;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.DirectoryService;

namespace ExchangeMigrator.Tests
{
    /// <summary>
    /// The Exchange source as the start joins it: the settings test, discovery in the LDAP stand-in (slapd started here),
    /// and a whole migration from the EWS sample mailboxes into the ZaltaVex target stand-in.
    /// </summary>
    public class ExchangeSourceTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "em-exchange-" + Path.GetRandomFileName());
        private readonly Server m_target;

        public ExchangeSourceTests()
        {
            // The sample tree is copied so each run works on its own files; the copy keeps each
            // file's path relative to the sample root.
            string sample = StandIns.RepositoryPath("stubs", "Microsoft.Exchange.WebServices", "Sample");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // Substring keeps the leading separator of the relative path, so plain
                // concatenation yields <folder>/exchange/<mailbox>/... with no Path.Combine.
                string copy = Path.Combine(m_folder, "exchange") + file.Substring(sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Binding port 0 lets the system choose a free port; the listener is stopped right
            // away so that slapd can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int ldapPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The script gets the LDAP data folder and the port, and the test requires it to exit
            // with 0.
            Assert.Equal(0, Slapd(Path.Combine(m_folder, "ldap") + " " + ldapPort));
            m_target = StandIns.Start("zaltavex-target", m_folder);
            // Each Replace rewrites one literal of the example settings: the source type, OneInOne
            // public folders (with the target domain and source address elements added after it),
            // the EWS file URL, the LDAP port, and the target IMAP and HTTP ports. A literal that
            // does not match leaves the example value in place without any error.
            File.WriteAllText(SettingsFile, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.example.xml"))
                .Replace(">ZaltaVex</MigrationSource>", ">Exchange</MigrationSource>").Replace(">None</PublicFoldersMigration>", ">OneInOne</PublicFoldersMigration>"
                    + "<PublicFoldersTargetDomain>example.com</PublicFoldersTargetDomain><ExchangeSourcePublicFoldersAddress>publicfolders@example.com</ExchangeSourcePublicFoldersAddress>")
                .Replace("file:///tmp/exchange-migrator/exchange", new Uri(Path.Combine(m_folder, "exchange")).AbsoluteUri)
                .Replace("127.0.0.1:3389/", "127.0.0.1:" + ldapPort + "/")
                .Replace(">10243<", ">" + m_target.ZaltaVexImapPort + "<").Replace(">10280<", ">" + m_target.HttpPort + "<"));
            // Loads into the shared settings instance, which the in-process discovery test reads;
            // the program runs get the file path as an argument instead.
            MigratorSettings.Load(SettingsFile);
        }

        public void Dispose()
        {
            // Uses the same script with 'stop' and the data folder; the exit code is ignored here.
            Slapd("stop " + Path.Combine(m_folder, "ldap"));
            m_target.Dispose();
            // Without this, domains found by the discovery test would stay in the static settings
            // instance and be seen by later tests.
            MigratorSettings.Instance.FoundDomains.Clear();
            Directory.Delete(m_folder, true);
        }

        private string SettingsFile => Path.Combine(m_folder, "settings.xml");

        /// <summary>
        /// Runs the repository's start-slapd.sh with sh directly (UseShellExecute off), waits for
        /// it to end and returns its exit code.
        /// </summary>
        private static int Slapd(string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo("sh", StandIns.RepositoryPath("stubs", "ldap", "start-slapd.sh") + " " + arguments)
            {
                UseShellExecute = false
            }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void SettingsTestNamesEmptyLdapFields()
        {
            // Empties the LDAP password in the settings file; the program is then expected to exit
            // with 1 and report the empty required fields.
            File.WriteAllText(SettingsFile, File.ReadAllText(SettingsFile).Replace(">secret</LdapPassword>", "></LdapPassword>"));

            Assert.Equal(1, StartTests.RunProgram(Path.Combine(m_folder, "run"), SettingsFile, out string output));
            Assert.Contains("some required fields are empty", output);
        }

        [Fact]
        public void DiscoveryFindsUsersRoomsEquipmentAndMailingLists()
        {
            // Discovery runs synchronously and reads the loaded settings; its results land in
            // MigratorSettings.Instance.FoundDomains, which is read below, while the finder itself
            // only holds Errors.
            var finder = new LdapFindUsersAndDomains(null);
            finder.SyncOperation();

            Assert.Empty(finder.Errors);
            // ToDictionary throws on a duplicate key, so together with the count of five this also
            // checks that each address was found only once.
            var items = MigratorSettings.Instance.FoundDomains["example.com"].Items.ToDictionary(item => item.SourceAddress, item => item.Type);
            Assert.Equal(5, items.Count);
            Assert.Equal(MigratedItemType.User, items["alice@example.com"]);
            Assert.Equal(MigratedItemType.User, items["bob@example.com"]);
            Assert.Equal(MigratedItemType.RoomResource, items["room1@example.com"]);
            Assert.Equal(MigratedItemType.EquipmentResource, items["projector@example.com"]);
            Assert.Equal(MigratedItemType.MailingList, items["sales@example.com"]);
        }

        [Fact]
        public void ExchangeMailboxesAccountsAndListsReachTheTarget()
        {
            // No mailbox argument, so every mailbox in the sample is migrated; the rest of the
            // test checks the target's data folder file by file.
            Assert.Equal(0, StartTests.RunProgram(Path.Combine(m_folder, "run"), SettingsFile, out string output));

            // The summary lines are matched verbatim, including the item counts that follow from
            // the sample data.
            Assert.Contains("alice@example.com: Successful, 8 items, 0 failed", output);
            Assert.Contains("projector@example.com: Successful, 0 items, 0 failed Resource does not have any items to migrate", output);
            Assert.Contains("publicfolders@example.com: Successful, 2 items, 0 failed", output);
            string accounts = Path.Combine(m_target.DataDir, "zaltavex-server", "domains", "example.com", "accounts");
            // The ordered names must match exactly, so an extra or a missing account fails; the
            // public folders mailbox appears as the numbered accounts publicfolders1 and
            // publicfolders2.
            Assert.Equal(new[] { "alice", "bob", "projector", "publicfolders1", "publicfolders2", "room1", "sales" }, Directory.GetDirectories(accounts).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Contains("s_type=1", File.ReadAllText(Path.Combine(accounts, "projector", "account.txt")));
            Assert.Contains("bob@example.com", File.ReadAllText(Path.Combine(accounts, "sales", "members.txt")));
            Assert.Single(Directory.GetFiles(Path.Combine(accounts, "alice", "rules")));
            Assert.Contains("u_respondmessage=I am away.", File.ReadAllText(Path.Combine(accounts, "alice", "account.txt")));
            string mailbox = Path.Combine(m_target.DataDir, "zaltavex", "alice@example.com");
            // Counts .eml files recursively across all of the mailbox's folders.
            Assert.Equal(3, Directory.GetFiles(mailbox, "*.eml", SearchOption.AllDirectories).Length);
            Assert.Equal(2, Directory.GetFiles(Path.Combine(mailbox, "Contacts"), "*.vcf").Length);
            // the EWS stand-in serves MIME content with CRLF line ends, so the attachment goes in before the end line
            string calendar = File.ReadAllText(Directory.GetFiles(Path.Combine(mailbox, "Calendar"), "*.ics").Single());
            Assert.Contains("RRULE:FREQ=WEEKLY", calendar);
            Assert.Contains("CATEGORIES:Red", calendar);
            Assert.Contains("\r\nATTACH;X-FILENAME=a.txt;FMTTYPE=text/plain;ENCODING=BASE64;VALUE=BINARY:aGVsbG8=\r\nEND:VCALENDAR", calendar);
            // a task with a recurrence is a recurring one (Task.IsRecurring)
            Assert.Contains("RRULE:FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,FR", File.ReadAllText(Directory.GetFiles(Path.Combine(mailbox, "Tasks"), "*.ics").Single()));
            Assert.Single(Directory.GetFiles(Path.Combine(mailbox, "Notes"), "*.ics"));
            // IPF.Journal folders are skipped on purpose (IpfFolderBase.SkipFolder): no writer turns an Exchange journal entry into versit
            Assert.False(Directory.Exists(Path.Combine(mailbox, "Journal")));
            // The category colour reaches the mailbox root's .folder file as a tagcolors line.
            Assert.Contains("tagcolors Red:Red", File.ReadAllText(Path.Combine(mailbox, ".folder")));
            // The display name is checked in the webmail settings.xml under the target's mail
            // folder, a separate tree from the zaltavex mailbox data.
            Assert.Contains("Alice", File.ReadAllText(Path.Combine(m_target.DataDir, "zaltavex-server", "mail", "example.com", "alice", "~webmail", "settings.xml")));
            // OneInOne: each public folder alone in its own account, read without an impersonated user's time zone
            foreach (string folder in new[] { "publicfolders1@example.com/Other", "publicfolders2@example.com/Team" })
            {
                string account = Path.Combine(m_target.DataDir, "zaltavex", folder.Split('/')[0]);
                // Single() requires exactly one .eml per account, and comparing full paths puts it
                // in the folder named after that public folder.
                Assert.Equal(Path.Combine(m_target.DataDir, "zaltavex", folder, "1.eml"), Directory.GetFiles(account, "*.eml", SearchOption.AllDirectories).Single());
            }
            // permissions are loaded before they are copied (ExFolder.LoadProperties)
            Assert.Contains("acl bob@example.com ", File.ReadAllText(Path.Combine(mailbox, "INBOX", "Projects", ".folder")));
        }

        [Fact]
        public void AllInOneCarriesThePublicFoldersMailboxIntoOneAccount()
        {
            File.WriteAllText(SettingsFile, File.ReadAllText(SettingsFile).Replace(">OneInOne<", ">AllInOne<"));

            // Only one user is named on the command line, yet the public folders mailbox is still
            // migrated and reported.
            Assert.Equal(0, StartTests.RunProgram(Path.Combine(m_folder, "run"), SettingsFile + " bob@example.com", out string output));

            Assert.Contains("publicfolders@example.com: Successful, 1 items, 0 failed", output);
            // In AllInOne mode the folder keeps its own name inside the one public folders
            // account.
            Assert.True(File.Exists(Path.Combine(m_target.DataDir, "zaltavex", "publicfolders@example.com", "Notices", "1.eml")));
        }

        [Fact]
        public void Exchange2007ContactsGoTheEasWayAndListsReadTheirOneOffMembers()
        {
            // Switches the server version to Exchange2007_SP1 and turns public folders off, so
            // only the named mailbox is migrated.
            File.WriteAllText(SettingsFile, File.ReadAllText(SettingsFile).Replace(">Exchange2013_SP1<", ">Exchange2007_SP1<").Replace(">OneInOne<", ">None<"));

            Assert.Equal(0, StartTests.RunProgram(Path.Combine(m_folder, "run"), SettingsFile + " alice@example.com", out string output));

            Assert.Contains("alice@example.com: Successful, 8 items, 0 failed", output);
            string contacts = Path.Combine(m_target.DataDir, "zaltavex", "alice@example.com", "Contacts");
            // With this version the contact is stored as an .eas.xml file, and Single() expects
            // exactly one.
            Assert.Contains("<Contacts:Email1Address>carol@example.net</Contacts:Email1Address>", File.ReadAllText(Directory.GetFiles(contacts, "*.eas.xml").Single()));
            // The only .vcf in Contacts is the list; both its one-off member and its mailbox
            // member must appear as MEMBER lines with a CN.
            string list = File.ReadAllText(Directory.GetFiles(contacts, "*.vcf").Single());
            Assert.Contains("MEMBER;CN=Carol:mailto:carol@example.net", list);
            Assert.Contains("MEMBER;CN=Bob:mailto:bob@example.com", list);
        }
    }
}
