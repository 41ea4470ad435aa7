using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Xunit;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex;
using Zaltavex.ExchangeMigratorLib.ExchangeAccess;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers;

namespace ExchangeMigrator.Tests
{
    /// <summary>
    /// Slips mended on the Exchange item path: Exchange items served by the EWS stand-in from a mailbox in Europe/Prague,
    /// written by the item wrappers as the migration writes them; the mailbox's inbox rules and folder changes as ExService reads them.
    /// </summary>
    public class ItemSlipTests : IDisposable
    {
        /// <summary>
        /// Each instance gets its own random folder under the temp path, so tests running side by
        /// side never share a mailbox tree. Dispose removes it recursively.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "em-slips-" + Path.GetRandomFileName());

        public ItemSlipTests()
        {
            string mailbox = Path.Combine(m_root, "alice@example.com");
            Directory.CreateDirectory(Path.Combine(mailbox, "Tasks"));
            Directory.CreateDirectory(Path.Combine(mailbox, "Contacts"));
            // With this file in the root, the user and password sent by Service are checked
            // against it, so the two must stay equal.
            File.WriteAllText(Path.Combine(m_root, "credentials.txt"), "admin:secret\n");
            // The rule sets only an exception, so the single condition read back in the third test
            // can only come from that exception.
            File.WriteAllText(Path.Combine(mailbox, "mailbox.json"), "{ \"TimeZone\": \"Europe/Prague\", \"Rules\": [ { \"DisplayName\": \"Plain only\", \"Priority\": 1,"
                + " \"Exceptions\": { \"HasAttachments\": true }, \"Actions\": { \"MarkAsRead\": true } } ] }");
            File.WriteAllText(Path.Combine(mailbox, "Tasks", "plain.json"),
                "{ \"ItemClass\": \"IPM.Task\", \"Subject\": \"Plain\", \"DateTimeCreated\": \"2026-01-15T10:00:00Z\" }");
            // This task has no created time, so only the reminder decides whether its body gets an
            // alarm.
            File.WriteAllText(Path.Combine(mailbox, "Tasks", "remind.json"),
                "{ \"ItemClass\": \"IPM.Task\", \"Subject\": \"Remind\", \"IsReminderSet\": true, \"ReminderDueBy\": \"2026-02-01T08:00:00Z\" }");
            // A list with no members at all, bound in the second test under the 2007 version.
            File.WriteAllText(Path.Combine(mailbox, "Contacts", "empty.json"),
                "{ \"ItemClass\": \"IPM.DistList\", \"Subject\": \"Empty\", \"DateTimeCreated\": \"2026-01-15T10:00:00Z\" }");
        }

        public void Dispose()
        {
            Directory.Delete(m_root, true);
        }

        private ExchangeService Service(ExchangeVersion version)
        {
            // as ExchangeConnector.GetService makes it: times in UTC, the mailbox's user impersonated
            return new ExchangeService(version, TimeZoneInfo.Utc)
            {
                Url = new Uri(m_root),
                Credentials = new WebCredentials("admin", "secret"),
                ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, "alice@example.com")
            };
        }

        private Item Bind(ExchangeVersion version, string id)
        {
            // Ids are the mailbox address, then the path under it without .json, matching the
            // files written in the constructor.
            return Item.Bind(Service(version), new ItemId("alice@example.com/" + id));
        }

        [Fact]
        public void TaskKeepsCreatedInUtcAndGetsAnAlarmOnlyWhenItHasAReminder()
        {
            // CREATED was converted to the user's time zone and written as UTC (11:00Z); a task without a reminder got TRIGGER 10101T000000Z
            string plain = new TaskWrapper(new ExTask((Task)Bind(ExchangeVersion.Exchange2013, "Tasks/plain"))).GetItemBody();
            // The expected time is the file's time unchanged, so any shift by the mailbox's zone
            // would move the hour.
            Assert.Contains("CREATED:20260115T100000Z\r\n", plain);
            Assert.DoesNotContain("VALARM", plain);

            string remind = new TaskWrapper(new ExTask((Task)Bind(ExchangeVersion.Exchange2013, "Tasks/remind"))).GetItemBody();
            Assert.Contains("BEGIN:VALARM\r\nACTION:DISPLAY\r\nTRIGGER;VALUE=DATE-TIME:20260201T080000Z\r\nEND:VALARM\r\n", remind);
        }

        [Fact]
        public void Exchange2007ListWithoutOneOffMembersIsWrittenWithCreatedInUtc()
        {
            // ExContactGroup.Members is null on the EAS path when no one-off member is found; the writer threw NullReferenceException
            string card = new ContactGroupWrapper(new ExContactGroup((ContactGroup)Bind(ExchangeVersion.Exchange2007_SP1, "Contacts/empty"))).GetItemBody();
            Assert.Contains("FN:Empty", card);
            Assert.Contains("CREATED:20260115T100000Z", card);
            Assert.DoesNotContain("MEMBER", card);
        }

        [Fact]
        public void InboxRuleExceptionIsNegatedAndChangesCanBeEnumeratedAgain()
        {
            using (var service = new ExService(Service(ExchangeVersion.Exchange2013)))
            {
                // "except if it has attachments" was migrated as "if it has attachments"
                var condition = service.GetContentFilterRules(new Dictionary<string, ZaltaVexFolderType>()).FilterList.Single().ConditionList.Single();
                // HasAttachments as an exception must come back as a negated match, or the rule
                // fires on exactly the mail it should skip.
                Assert.Equal((int)ZaltaVexContentFilter.ContainType.NotMatchesPattern, condition.ContainType);

                // a second pass over the same changes yielded nothing
                var changes = service.SyncFolderHierarchy("alice@example.com", null);
                Assert.Equal(2, changes.Count());
                // Counting again enumerates the result a second time, so the result must yield
                // both changes on every pass, not only the first.
                Assert.Equal(2, changes.Count());
            }
        }
    }
}
