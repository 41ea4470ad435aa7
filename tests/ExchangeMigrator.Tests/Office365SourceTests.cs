/*
 * Tests the Office 365 source against a local HTTPS server that answers sign-in and Graph from a
 * sample directory, with mailboxes read from a copy of the EWS sample folder. The Office365
 * fixture is built once for the class. Each test gets a fresh target server and a settings.xml
 * naming the tenant, client, secret, Graph and authority URLs and a file URI for EWS, which the
 * constructor also loads into MigratorSettings. Three tests call the Graph operations directly,
 * and one runs the console program for two selected addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StandInServer;
using StandInServer.Http;
using Xunit;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.GraphService;

namespace ExchangeMigrator.Tests
{
    /// <summary>
    /// The Office 365 source: Graph test and discovery against the stand-in's sign-in and Graph endpoints (HTTPS with the
    /// local certificate named by STANDIN_TLS_PFX), mailboxes over EWS with an app token from the EWS stand-in folder.
    /// </summary>
    public class Office365SourceTests : IClassFixture<Office365SourceTests.Office365>, IDisposable
    {
        /// <summary>
        /// Every test sends this tenant and client id, while the settings carry the secret
        /// s3cret-value, the one the discovery tests expect to be accepted.
        /// </summary>
        private const string Tenant = "7f3c1e52-0d4b-4a4e-9a53-2f1c0a9b6d11", ClientId = "5b1d2c3e-aaaa-4bbb-8ccc-111122223333";
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "em-o365-" + Path.GetRandomFileName());
        private readonly Server m_target;

        /// <summary>
        /// One stand-in for the tenant (Graph directory from stubs/StandInServer/Http/graph-directory.sample.json) on an HTTPS port.
        /// </summary>
        public class Office365 : IDisposable
        {
            internal readonly string Data = Path.Combine(Path.GetTempPath(), "em-graph-" + Path.GetRandomFileName());
            internal readonly Server Server;
            internal readonly int HttpsPort;

            public Office365()
            {
                string pfx = Environment.GetEnvironmentVariable("STANDIN_TLS_PFX");
                // File.Exists is false for an unset variable too, so the fixture, and with it
                // every test of the class, fails unless the certificate file exists.
                Assert.True(File.Exists(pfx), "STANDIN_TLS_PFX must name the stand-in's local certificate (see .ci/run)");
                Directory.CreateDirectory(Path.Combine(Data, "graph"));
                File.Copy(StandIns.RepositoryPath("stubs", "StandInServer", "Http", "graph-directory.sample.json"), Path.Combine(Data, "graph", "directory.json"));
                Server = new Server(Data);
                Server.Start();
                // Port 0 lets the listener choose a free port, and the port it got is kept for the
                // URLs written into the settings.
                HttpsPort = GraphHandler.ListenHttps(Server, 0, pfx);
            }

            public void Dispose()
            {
                Server.Dispose();
                Directory.Delete(Data, true);
            }
        }

        public Office365SourceTests(Office365 office365)
        {
            m_target = StandIns.Start("zaltavex-target", m_folder);
            // the EWS stand-in's mailboxes; without credentials.txt it takes the app token as it comes
            string ews = StandIns.RepositoryPath("stubs", "Microsoft.Exchange.WebServices", "Sample");
            foreach (string file in Directory.GetFiles(ews, "*", SearchOption.AllDirectories).Where(file => Path.GetFileName(file) != "credentials.txt"))
            {
                // Substring keeps the path below the sample folder, so the copy mirrors the
                // sample's layout under m_folder/ews.
                string copy = Path.Combine(m_folder, "ews") + file.Substring(ews.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            string host = "https://127.0.0.1:" + office365.HttpsPort;
            // The example settings hold 10243 and 10280 as the target's ports, and these are
            // swapped for the ports the new target server listens on.
            string settings = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.example.xml"))
                .Replace(">10243<", ">" + m_target.ZaltaVexImapPort + "<").Replace(">10280<", ">" + m_target.HttpPort + "<");
            // Set replaces existing elements and appends missing ones, and the EWS URL is a file
            // URI of the copied folder rather than an HTTP address.
            settings = Set(settings, "MigrationSource", "Office365", "Office365ClientId", ClientId, "Office365ClientSecret", "s3cret-value", "Office365Tenant", Tenant,
                "Office365ImpersonateEmail", "alice@example.com", "Office365GraphUrl", host + "/v1.0", "Office365AuthorityHost", host + "/",
                "Office365EwsUrl", new Uri(Path.Combine(m_folder, "ews")).AbsoluteUri);
            File.WriteAllText(Path.Combine(m_folder, "settings.xml"), settings);
            // Loading the file makes these values current in MigratorSettings.Instance for the
            // operations the tests call in process.
            MigratorSettings.Load(Path.Combine(m_folder, "settings.xml"));
        }

        public void Dispose()
        {
            m_target.Dispose();
            Directory.Delete(m_folder, true);
        }

        /// <summary>Sets settings (name, value pairs) in a settings file's text, replacing the element or adding it.</summary>
        private static string Set(string settings, params string[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2)
            {
                string element = $"<{pairs[i]}>{pairs[i + 1]}</{pairs[i]}>";
                // The greedy pattern has no Singleline option, so it matches from the element's
                // opening tag to the last closing tag on that same line, and a missing element is
                // inserted just before the closing root tag; for example,
                // Set("<MigratorSettings></MigratorSettings>", "A", "1") gives
                // "<MigratorSettings><A>1</A></MigratorSettings>".
                settings = Regex.IsMatch(settings, $"<{pairs[i]}>.*</{pairs[i]}>") ? Regex.Replace(settings, $"<{pairs[i]}>.*</{pairs[i]}>", element)
                    : settings.Replace("</MigratorSettings>", element + "</MigratorSettings>");
            }
            return settings;
        }

        [Fact]
        public void ConnectionTestWithAWrongSecretFails()
        {
            var test = new GraphVerifySettingsAsync(ClientId, "wrong", Tenant);
            test.SyncOperation();
            // Assert.Single requires exactly one error, and that error must contain the sign-in
            // error code returned for the wrong secret.
            Assert.Contains("AADSTS7000215", Assert.Single(test.Errors));
        }

        [Fact]
        public void DiscoveryFindsMailUsersAndMailEnabledGroupsPerDomain()
        {
            var finder = new GraphFindDomainsAndUsers(Tenant, ClientId, "s3cret-value");
            finder.SyncOperation();

            Assert.Empty(finder.Errors);
            var domains = MigratorSettings.Instance.FoundDomains;
            Assert.Equal(new[] { "alice@example.com", "bob@example.com", "Carol@Example.com", "sales@example.com" }, domains["example.com"].Items.Select(item => item.SourceAddress));
            Assert.Equal(new[] { "dave@example.org", "ext@example.org", "ops@example.org" }, domains["example.org"].Items.Select(item => item.SourceAddress));
            // The first user's Aliases hold the primary address as well as the extra alias.
            Assert.Equal(new[] { "alice@example.com", "a.able@example.com" }, ((MigratedUser)domains["example.com"].Items[0]).Aliases);
        }

        [Fact]
        public void DiscoveryOfSelectedAddressesSearchesOnlyTheirDomains()
        {
            var finder = new GraphFindDomainsAndUsers(Tenant, ClientId, "s3cret-value", new List<string> { "alice@example.com", "sales@example.com" });
            finder.SyncOperation();

            Assert.Empty(finder.Errors);
            // With a selection given, example.org gets no entry at all and only the two chosen
            // addresses are found.
            Assert.Equal(new[] { "example.com" }, MigratorSettings.Instance.FoundDomains.Keys);
            Assert.Equal(new[] { "alice@example.com", "sales@example.com" }, MigratorSettings.Instance.FoundDomains["example.com"].Items.Select(item => item.SourceAddress));
        }

        [Fact]
        public void MigrationOfAMailboxAndAGroupReachesTheTarget()
        {
            // The addresses after the settings path select what the run migrates.
            int exitCode = StartTests.RunProgram(Path.Combine(m_folder, "run"), Path.Combine(m_folder, "settings.xml") + " alice@example.com sales@example.com", out string output);
            Assert.True(exitCode == 0, output);

            Assert.Contains("alice@example.com: Successful", output);
            string accounts = Path.Combine(m_target.DataDir, "zaltavex-server", "domains", "example.com", "accounts");
            Assert.Contains("bob@example.com", File.ReadAllText(Path.Combine(accounts, "sales", "members.txt")));
            // signature and inbox rules are read for Office 365 as for Exchange
            Assert.Contains("Alice", File.ReadAllText(Path.Combine(m_target.DataDir, "zaltavex-server", "mail", "example.com", "alice", "~webmail", "settings.xml")));
            Assert.Contains("<title>Newsletters</title>", File.ReadAllText(Path.Combine(accounts, "alice", "rules", "1.xml")));
            // Every .eml under the copied Inbox, subfolders included, must have a counterpart
            // under the target's INBOX.
            Assert.Equal(Directory.GetFiles(Path.Combine(m_folder, "ews", "alice@example.com", "Inbox"), "*.eml", SearchOption.AllDirectories).Length,
                Directory.GetFiles(Path.Combine(m_target.DataDir, "zaltavex", "alice@example.com", "INBOX"), "*.eml", SearchOption.AllDirectories).Length);
        }
    }
}
