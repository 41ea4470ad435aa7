/*
 * Tests ZaltaVex source operations in process against a server started from the zaltavex-source
 * sample. The constructor writes settings.xml for that server alone, with no target, and loads it
 * into MigratorSettings. The operations read and update MigratorSettings.Instance, so tests that
 * need the values ZaltaVexTestAsync(true) fills in run it first. Dispose stops the server and
 * deletes the folder, and the last test builds IpmItemBase items from the small Item class without
 * any server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using StandInServer;
using StandInServer.Http;
using Xunit;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Items.Enums;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.Com.Access;
using Zaltavex.ExchangeMigratorLib.Items.Objects;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;

namespace ExchangeMigrator.Tests
{
    /// <summary>
    /// The ZaltaVex source as the start joins it: the connection tests and discovery against the sample source stand-in.
    /// </summary>
    public class ZaltaVexSourceTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "em-zvsource-" + Path.GetRandomFileName());
        private readonly Server m_source;

        public ZaltaVexSourceTests()
        {
            m_source = StandIns.Start("zaltavex-source", m_folder);
            MigratorSettings.Load(StandIns.WriteZaltaVexSettings(m_folder, m_source, null));
        }

        public void Dispose()
        {
            m_source.Dispose();
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void ConnectionTestsPassOnTheSourceAndNameEmptyFields()
        {
            var test = new ZaltaVexTestAsync(true);
            test.SyncOperation();
            Assert.Empty(test.Errors);
            // A passing source test stores the groupware superuser name in the settings.
            Assert.Equal("gwsuperuser", MigratorSettings.Instance.ZaltavexSourceGwSuperUser);

            // a version of fewer than four parts is completed, and the properties after it are read
            string server = Path.Combine(m_source.DataDir, "zaltavex-server", "server.txt");
            // server.txt is edited in place, so the retriever reads a three-part version.
            File.WriteAllText(server, File.ReadAllText(server).Replace("c_version=13.0.0.0", "c_version=13.0.1"));
            var retriever = new ZaltaVexRetrieveValueAsync(true);
            retriever.SyncOperation();
            Assert.True(retriever.Success);
            Assert.Equal("13.0.1.0", retriever.Version);

            // With the password and location emptied, the source test and the target test both
            // return this single error.
            MigratorSettings.Instance.ZaltavexSourceAdminPassword = "";
            MigratorSettings.Instance.ZaltavexServerLocation = "";
            foreach (bool source in new[] { true, false })
            {
                test = new ZaltaVexTestAsync(source);
                test.SyncOperation();
                Assert.Equal(new List<string> { "Unable to complete request, because some required fields are empty" }, test.Errors);
            }
        }

        [Fact]
        public void DiscoveryFindsTheUsersGivenWithTheirKindsAndRestoresThePolicy()
        {
            new ZaltaVexTestAsync(true).SyncOperation(); // as the start does: it reads the source's paths
            var finder = new ZaltaVexFindUsersAndDomains(new List<string> { "alice@example.com", "sales@example.com", "room1@example.com", "relay@example.com", "shared@example.com" });
            finder.SyncOperation();

            Assert.Empty(finder.Errors);
            List<MigratedItem> items = MigratorSettings.Instance.FoundDomains["example.com"].Items;
            Assert.Equal(new[] { "alice@example.com", "relay@example.com", "room1@example.com", "sales@example.com" }, items.Select(item => item.SourceAddress).OrderBy(a => a));
            // Only alice is a MigratedUser, and her password comes back from the source.
            Assert.Equal("alice-secret", items.OfType<MigratedUser>().Single().Password);
            // members are a mailing list's M_ListFile_Contents, a resource's type S_Type, a static route's R_SaveTo
            Assert.Equal(new List<string> { "alice@example.com", "bob@example.com" }, MigratorSettings.Instance.MailingListMemberList["sales@example.com"]);
            Assert.Equal(MigratedItemType.RoomResource, items.Single(item => item.SourceAddress == "room1@example.com").Type);
            Assert.Equal("relay@partner.example", items.OfType<MigratedStaticRoute>().Single().SaveTo);
            Assert.Equal("shared@example.com", MigratorSettings.Instance.IwPublicFolderList["example.com"].Single().SourceAddress);
            // FilterDat of the first item in discovery order holds rule file text whose first line
            // is the [Rule] header.
            Assert.Equal("[Rule]", items[0].FilterDat.Split('\n')[0]);

            // LoadProps reads server.txt as name/value pairs, and after discovery the source's
            // password policy values must read as below.
            var policy = ZaltaVexTarget.LoadProps(Path.Combine(m_source.DataDir, "zaltavex-server", "server.txt"));
            Assert.Equal("0", policy["c_accounts_policies_pass_denyexport"]);
            Assert.Equal("1", policy["c_accounts_policies_pass_allowadminpass"]);
        }

        [Fact]
        public void DocumentWhoseInfoFailedHasASizeAndASyncState()
        {
            new ZaltaVexTestAsync(true).SyncOperation(); // as the start does: it reads the groupware superuser
            // LoginAsSuperuser uses the source login from the settings to act for alice.
            using (var gw = new ZaltaVexGroupware(MigratorSettings.Instance.GetZaltaVexSourceLoginCredentials()))
            {
                Assert.True(gw.LoginAsSuperuser("alice@example.com"));
                string gid = gw.OpenGroup("");
                string fid = gw.OpenFolder(gid, "Documents");
                // an item listed but gone when its info is asked for
                var document = new ZaltaVexDocument(null, null, gw, gid, fid, new Dictionary<string, string> { ["EVN_ID"] = "4d2b" });
                document.DownloadInfo();
                Assert.False(document.HasRevisions);
                Assert.Equal(0, document.TotalSize);
                Assert.NotEmpty(document.GetSyncState());
            }
        }

        [Fact]
        public void OutlookItemClassesReachTheirItems()
        {
            // the inner switch of IpmItemBase.Create reads the third part of the class (IPM.Outlook.HomePage)
            Assert.IsType<IpmRssArticle>(IpmItemBase.Create(new Item { ItemClass = "IPM.Outlook.HomePage" }, null));
            // A class starting with IPM.Outlook whose third part is not known gives null rather
            // than an item.
            Assert.Null(IpmItemBase.Create(new Item { ItemClass = "IPM.Outlook.Other" }, null));
        }

        /// <summary>
        /// A minimal IItem for IpmItemBase.Create: only ItemClass can be set, and every other
        /// member returns a fixed empty value or null.
        /// </summary>
        private class Item : IItem
        {
            public string Id => "1";
            public string Subject => "";
            public string ItemClass { get; set; }
            public MimeContent MimeContent => null;
            public DateTime? DateTimeCreated => null;
            public bool IsDraft => false;
            public bool IsResend => false;
            public long TotalSize => 0;
            public bool HasAttachments => false;
            public IAttachmentCollection Attachments => null;
            public IService Service => null;
        }
    }
}
