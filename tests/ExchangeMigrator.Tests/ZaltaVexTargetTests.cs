using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandInServer;
using StandInServer.Http;
using Xunit;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Enums;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;
using Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi;

namespace ExchangeMigrator.Tests
{
    /// <summary>
    /// The ZaltaVex target classes (/rpc/ objects, groupware, admin API, RCP) against the stand-in server.
    /// </summary>
    public class ZaltaVexTargetTests : IDisposable
    {
        /// <summary>
        /// A random directory name per instance keeps each test's data apart from every other
        /// test's data.
        /// </summary>
        private readonly string m_data = Path.Combine(Path.GetTempPath(), "em-zv-" + Path.GetRandomFileName());
        private readonly Server m_server;
        private readonly LoginCredentials m_credentials;

        public ZaltaVexTargetTests()
        {
            Directory.CreateDirectory(Path.Combine(m_data, "zaltavex"));
            // This seeds the only login the tests use, and its password must match the "secret"
            // passed to Credentials below.
            File.WriteAllText(Path.Combine(m_data, "zaltavex", "users.txt"), "admin@localhost secret admin\n");
            m_server = new Server(m_data);
            ZaltaVexTarget.Register(m_server);
            m_server.Start();
            m_credentials = Credentials("secret");
            var api = new ZaltaVexApi(m_credentials);
            // The groupware superuser pair comes from the server's own properties.
            // LoginAsSuperuser in the groupware test relies on these two fields being set here.
            m_credentials.GwUser = api.GetProperty("C_GW_SuperUser");
            m_credentials.GwPass = api.GetProperty("C_GW_SuperPass");
        }

        public void Dispose()
        {
            // The server is stopped before its data directory is removed; the recursive delete
            // also clears everything the tests created.
            m_server.Dispose();
            Directory.Delete(m_data, true);
        }

        private LoginCredentials Credentials(string password)
        {
            // HttpPort is read from the running server, so this helper only gives usable
            // credentials after Start.
            return new LoginCredentials { Hostname = "127.0.0.1", HttpPort = m_server.HttpPort, Username = "admin@localhost", Password = password };
        }

        /// <summary>
        /// Builds paths under the server-side configuration tree. For example, ("domains",
        /// "example.test", "domain.txt") gives
        /// &lt;m_data&gt;/zaltavex-server/domains/example.test/domain.txt.
        /// </summary>
        private string ServerFile(params string[] parts) => Path.Combine(new[] { m_data, "zaltavex-server" }.Concat(parts).ToArray());

        /// <summary>
        /// Shared setup: creates the domain and a user with two aliases, and collects every status
        /// callback. An empty list afterwards means account creation reported no problem.
        /// </summary>
        private MigratedUser CreateDomainAndUser()
        {
            var domain = new ZaltaVexDomain(m_credentials);
            Assert.True(domain.CreateDomain(new MigratedDomain("example.test", "Example", new Dictionary<string, string> { ["d_backup"] = "backup@example.test" })));
            var user = new MigratedUser("jane@example.test", "jane@example.test", null, new List<string> { "jane@example.test", "j.doe@example.test" }, "Jane Doe", "Sales", new Dictionary<string, string>())
            {
                Password = "pa55word"
            };
            var statuses = new List<string>();
            var account = new ZaltaVexAccount(m_credentials, (status, msg) => statuses.Add(status + " " + msg));
            Assert.True(account.CreateAccount(user));
            Assert.Empty(statuses);
            return user;
        }

        [Fact]
        public void DomainUserAndPropertiesAreCreated()
        {
            CreateDomainAndUser();
            // Creating the existing domain again with an empty name and null properties still
            // returns true. The d_backup check below shows the first call's property survives it.
            Assert.True(new ZaltaVexDomain(m_credentials).CreateDomain(new MigratedDomain("example.test", "", null)));

            var domainProps = ZaltaVexTarget.LoadProps(ServerFile("domains", "example.test", "domain.txt"));
            Assert.Equal("backup@example.test", domainProps["d_backup"]);
            var account = new ZaltaVexAccount(m_credentials, delegate { });
            Assert.True(account.Open("jane@example.test"));
            Assert.Equal("Jane Doe", account.GetProperty("U_Name"));
            // Aliases come back joined with ';' in the order they were given.
            Assert.Equal("jane@example.test;j.doe@example.test", account.GetProperty("u_aliaslist"));
            Assert.True(Directory.Exists(Path.Combine(m_data, "zaltavex", "jane@example.test")));

            var api = new ZaltaVexApi(m_credentials);
            Assert.Equal("1", api.GetProperty("C_Accounts_Policies_Pass_Enable"));
            Assert.True(api.SetProperty("C_Accounts_Policies_Pass_Enable", "0"));
            // A fresh API object reads the changed value, so the setting was stored by the server
            // and not only in the first object.
            Assert.Equal("0", new ZaltaVexApi(m_credentials).GetProperty("C_Accounts_Policies_Pass_Enable"));
            Assert.Equal(new List<string> { "example.test" }, api.GetDomainList());

            var list = new MigratedMailingList("team@example.test", "team@example.test", "team", null, new Dictionary<string, string>());
            Assert.True(account.CreateMailingList(list));
            // Members may be addresses outside the domain, and the list returns them in the order
            // they were set.
            Assert.True(account.SetGroupMemberList("team@example.test", new List<string> { "jane@example.test", "bob@elsewhere.test" }));
            Assert.Equal(new List<string> { "jane@example.test", "bob@elsewhere.test" }, account.GetGroupMemberList("team@example.test"));

            var domain = new ZaltaVexDomain(m_credentials);
            Assert.True(domain.Open("example.test"));
            var users = domain.GetAccountsProperties("u_name;u_comment");
            Assert.Equal("Sales", users["jane@example.test"]["u_comment"]);
            // The mailing list counts as a mailing-list account but is left out of the user
            // properties. GetAccountList returns local parts only, here "jane" and "team".
            Assert.False(users.ContainsKey("team@example.test"));
            Assert.Equal(1, domain.GetTotalAccounts(AccountType.MailingList));
            Assert.Equal(new List<string> { "jane", "team" }, domain.GetAccountList());
        }

        [Fact]
        public void GroupwareItemsAreWritten()
        {
            CreateDomainAndUser();
            using (var gw = new ZaltaVexGroupware(m_credentials))
            {
                Assert.True(gw.LoginAsSuperuser("jane@example.test"));
                string gid = gw.OpenGroup("*");
                Assert.False(string.IsNullOrEmpty(gid));
                Assert.Equal("1", gw.CreateFolder(gid, "Contacts", "C"));
                // Creating a folder that already exists returns an empty string instead of
                // throwing. The cause is then read from GetLastError, here code "27".
                Assert.Equal("", gw.CreateFolder(gid, "Contacts", "C"));
                Assert.Equal("27", gw.GetLastError());
                Assert.Equal("1", gw.CreateFolder(gid, "Calendar", "E"));
                Assert.Contains("Calendar", gw.GetFolderListOfType(gid, "E"));

                string contacts = gw.OpenFolder(gid, "Contacts");
                // The display name holds '&', '<' and '>', and the next assertion requires the
                // exact text back.
                const string vcard = "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Bob & Co <bob@elsewhere.test>\r\nEND:VCARD\r\n";
                Assert.Equal("c1", gw.AddVCard(contacts, vcard, "c1", false));
                Assert.Equal(vcard, gw.GetVCardVersit(gid, "c1"));

                string calendar = gw.OpenFolder(gid, "Calendar");
                const string ics = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:e1\r\nSUMMARY:Review\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
                Assert.Equal("e1", gw.AddVCalendar(calendar, ics, "e1", false));
                // The calendar item is stored as <uid>.ics inside a directory named after the
                // folder, under the user's mailbox directory.
                Assert.Equal(ics, File.ReadAllText(Path.Combine(m_data, "zaltavex", "jane@example.test", "Calendar", "e1.ics")));
                Assert.Equal("e1", gw.GetItemInfo(calendar, "e1")["EVN_ID"]);
                Assert.Equal("1", gw.DeleteItem(calendar, "e1"));
                // A second delete of the same item returns an empty string, and GetItemInfo then
                // gives null.
                Assert.Equal("", gw.DeleteItem(calendar, "e1"));
                Assert.Null(gw.GetItemInfo(calendar, "e1"));
                gw.LogoutUser();
            }
        }

        [Fact]
        public void RulesAreReplaced()
        {
            var user = CreateDomainAndUser();
            user.ContentFilter = new ZaltaVexContentFilter();
            user.ContentFilter.FilterList.Add(new ZaltaVexContentFilter.Filter
            {
                Active = 1,
                Title = "Reports",
                MoveToFolder = "Reports",
                ConditionList =
                {
                    new ZaltaVexContentFilter.Condition { And = 1, HeaderType = (int)ZaltaVexContentFilter.HeaderType.Subject, ContainType = (int)ZaltaVexContentFilter.ContainType.StartsWith, Contain = "Report" }
                }
            });
            using (var client = ZaltaVexClient.ConnectAndLogin(m_credentials))
            {
                Assert.NotNull(client);
                client.UpdateContentFilter(user);
                // The update is applied twice on purpose. Single() below fails if more than one
                // rule file exists, so a repeated update must replace the rule rather than add
                // another.
                client.UpdateContentFilter(user);
            }
            // The rule file name is not known in advance, so the only file in the rules directory
            // is read.
            string rule = File.ReadAllText(Directory.GetFiles(ServerFile("domains", "example.test", "accounts", "jane", "rules")).Single());
            Assert.Contains("<title>Reports</title>", rule);
            Assert.Contains("<matchvalue>Report</matchvalue>", rule);
        }

        [Fact]
        public void RcpWritesTheServersFiles()
        {
            var api = new ZaltaVexApi(m_credentials);
            // The RCP helpers read the config path and OS type from the process-wide
            // MigratorSettings singleton. Both must be set before InitRcpClient and
            // GetGlobalConfigTargetPath, and they stay set for later tests.
            MigratorSettings.Instance.ZaltavexServerConfigPath = api.GetProperty("C_ConfigPath");
            MigratorSettings.Instance.ZaltavexServerOsType = ZaltaVexServerOs.Linux;
            var rcp = RcpUtils.InitRcpClient(m_credentials, "13.0.0.0");
            Assert.NotNull(rcp);
            // The relative target "_webmail/settings.xml" ends up under the server's config
            // directory, as the next assertion checks.
            RcpUtils.WriteGlobalConfigFile(rcp, "<settings/>", "_webmail/settings.xml");
            Assert.Equal("<settings/>", File.ReadAllText(ServerFile("config", "_webmail", "settings.xml")));
            string syncad = RcpUtils.GetGlobalConfigTargetPath("syncad.dat");
            Assert.True(rcp.WriteDirectoryService(syncad, "example.test", true, "127.0.0.1", false, "", "cn=admin", "pw", "EXAMPLE", false, "(objectClass=user)", "(objectClass=group)"));
            string content = null;
            // Reading back the file written above proves it contains a section named after the
            // domain.
            Assert.True(rcp.ReadFileContent(syncad, ref content));
            Assert.Contains("[example.test]", content);
            // Writing to an absolute path outside the server configuration is refused with false,
            // not an exception.
            Assert.False(rcp.WriteFileContent("/etc/zaltavex-test", "x"));
            rcp.Disconnect();
        }

        [Fact]
        public void WrongAdminPasswordIsRefused()
        {
            // With the wrong password every entry point fails softly: false or null instead of an
            // exception. The account's status callback receives exactly one Failed entry.
            var wrong = Credentials("wrong");
            var statuses = new List<Statistics.StatusType>();
            var account = new ZaltaVexAccount(wrong, (status, msg) => statuses.Add(status));
            Assert.False(account.IsConnected);
            Assert.False(account.CreateAccount(new MigratedUser("x@example.test", "x@example.test", null, new List<string> { "x@example.test" }, "X", "", null)));
            Assert.Equal(new List<Statistics.StatusType> { Statistics.StatusType.Failed }, statuses);
            Assert.Null(new ZaltaVexApi(wrong).GetProperty("C_Version"));
            Assert.False(new ZaltaVexDomain(wrong).CreateDomain(new MigratedDomain("example.test", "", null)));
            Assert.Null(ZaltaVexClient.ConnectAndLogin(wrong));
            Assert.Null(RcpUtils.InitRcpClient(wrong, "13.0.0.0"));
            // No domain directory exists afterwards, so none of the refused calls left partial
            // data on the server.
            Assert.False(Directory.Exists(ServerFile("domains", "example.test")));
        }
    }
}
