/*
 * Unit-tests conversions in ExchangeMigratorLib that run without a server: special folder names,
 * vCard and versit line handling, one-off entry IDs, the EAS time zone blob, Exchange contacts,
 * tasks and events bound through the EWS library, recurrence output as RRULE and as EAS XML, and
 * HTML to text. The item test writes JSON and ICS files under a temporary folder and gives
 * ExchangeService that folder as its URL. The recurrence test instead feeds the wrappers
 * FakeRecurrence and FakeTask, small settable in-memory versions of IRecurrence and ITask.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Xunit;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Eas;
using Zaltavex.ExchangeMigratorLib.EntryIds;
using Zaltavex.ExchangeMigratorLib.ExchangeAccess;
using Zaltavex.ExchangeMigratorLib.Items.Folders;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers;
using Zaltavex.ExchangeMigratorLib.MasterObjects;
using Zaltavex.ExchangeMigratorLib.Utils;

namespace ExchangeMigrator.Tests
{
    /// <summary>
    /// The item, folder and versit rules of ExchangeMigratorLib that run without a server (the EWS stand-in serves the Exchange items).
    /// </summary>
    public class ItemRulesTests
    {
        [Fact]
        public void FolderMappingNamesSpecialFoldersAsTheSourceBindsThem()
        {
            // User.BindSpecialFolder stores these types; FolderMapping must turn them into the target names (the FOLDER_* slip).
            Assert.Equal("INBOX", FolderMapping.GetDefaultIwName(User.WellKnownFolderNameToIwType(WellKnownFolderName.Inbox), "Posteingang"));
            Assert.Equal("~spam", FolderMapping.GetDefaultIwName(User.WellKnownFolderNameToIwType(WellKnownFolderName.JunkEmail), "Junk"));
            Assert.Equal("Sent", FolderMapping.GetDefaultIwName(User.WellKnownFolderNameToIwType(WellKnownFolderName.SentItems), "Gesendet"));
            Assert.Equal("Trash", FolderMapping.GetDefaultIwName(User.WellKnownFolderNameToIwType(WellKnownFolderName.DeletedItems), "Deleted"));
            Assert.Equal("Drafts", FolderMapping.GetDefaultIwName(User.WellKnownFolderNameToIwType(WellKnownFolderName.Drafts), "Entwurf"));
            // Calendar gets no special target name here, so the given source name comes through
            // unchanged.
            Assert.Equal("Projects", FolderMapping.GetDefaultIwName(User.WellKnownFolderNameToIwType(WellKnownFolderName.Calendar), "Projects"));
            // RemovedFolder maps to a fixed name and ignores the null source name.
            Assert.Equal("@@TRASH@@", FolderMapping.GetDefaultIwName(ZaltaVexFolderType.RemovedFolder, null));
            // An unspecified folder keeps its source name with '/' replaced by '_'.
            Assert.Equal("a_b", FolderMapping.GetDefaultIwName(ZaltaVexFolderType.Unspecified, "a/b"));

            // A new mapping is empty until a name is set; SetUtf7FolderName stores the source name
            // in the slot for the given type, which Sent and Serialize then read back.
            var mapping = new FolderMapping();
            Assert.True(mapping.IsEmpty());
            mapping.SetUtf7FolderName("Gesendete Elemente", User.WellKnownFolderNameToIwType(WellKnownFolderName.SentItems));
            mapping.SetUtf7FolderName("Inbox", ZaltaVexFolderType.Inbox);
            Assert.False(mapping.IsEmpty());
            Assert.Equal("Gesendete Elemente", mapping.Sent);
            Assert.Contains("<Sent>Gesendete Elemente</Sent>", mapping.Serialize());
        }

        [Fact]
        public void VCardAndVObjectWriteAndReadContentLines()
        {
            // Sets Fn, the N parts, one email and a voice phone; properties left unset, such as
            // the nickname, are left out of the output.
            var card = new VCard { Fn = "Carol Smith", Title = "Boss" };
            card.SurnameList.Add("Smith");
            card.GivenNameList.Add("Carol");
            card.EmailAddressList.Add("carol@example.net");
            card.VoicePhone = "+420 1";
            string text = card.Write();
            Assert.StartsWith("BEGIN:VCARD", text);
            // N has five components: surname, given name and three empty ones.
            Assert.Contains("N:Smith;Carol;;;", text);
            Assert.Contains("TEL;TYPE=work,voice:+420 1", text);
            Assert.Contains("EMAIL:carol@example.net", text);
            Assert.DoesNotContain("NICKNAME", text);

            // The value keeps its own colon (mailto:...), so the line is split at the first colon
            // outside the quoted CN value, whose comma does not end the parameter.
            VObject.Line line = VObject.ParseLine("ATTENDEE;CN=\"Smith, Carol\";ROLE=REQ-PARTICIPANT:mailto:carol@example.net");
            Assert.Equal("ATTENDEE", line.name);
            Assert.Equal("mailto:carol@example.net", line.value);
            // paramNames is a regex capture collection, hence the cast to Capture to read the
            // names.
            Assert.Equal(new[] { "CN", "ROLE" }, line.paramNames.Cast<System.Text.RegularExpressions.Capture>().Select(c => c.Value));
            // A parameter value that contains a semicolon is returned in double quotes.
            Assert.Equal("\"x;y\"", VObject.GetParamValue("x;y"));

            // 12 + 200 = 212 characters, so folding must give several lines; splitting at CRLF
            // leaves each of them at most 75 characters long.
            string longLine = "DESCRIPTION:" + new string('x', 200);
            string folded = VObject.FoldLine(longLine);
            Assert.All(folded.Split(new[] { "\r\n" }, StringSplitOptions.None), l => Assert.True(l.Length <= 75));
            // ParseLines unfolds continuation lines, so the folded line comes back as the original
            // single line between BEGIN and END.
            Assert.Equal(new List<string> { "BEGIN:VEVENT", longLine, "END:VEVENT" }, VObject.ParseLines("BEGIN:VEVENT\r\n" + folded + "\r\nEND:VEVENT"));
            // A tab inside a value is kept as it is.
            Assert.Equal("a\tb", VObject.ParseLine("NOTE:a\tb").value);

            // Address parts are escaped (backslash, semicolon, comma, line break), so the property stays one CRLF line that VObject reads back.
            var odd = new VCard { Fn = "Carol" };
            odd.Address.StreetAddress = "Main St 1; Floor 2";
            odd.Address.Locality = "Brno";
            List<string> oddLines = VObject.ParseLines(odd.Write());
            // ADR components run PO box; extended; street; locality; region; postal code; country,
            // so the escaped street is the third and the locality the fourth, with three empty
            // components after it.
            Assert.Contains("ADR;TYPE=work:;;Main St 1\\; Floor 2;Brno;;;", oddLines);
        }

        [Fact]
        public void OneOffEntryIdReadsItsFlagsAndStrings()
        {
            // Builds an entry in this layout: four flag bytes, a 16-byte identifier, two version
            // bytes, two flag bytes, then three null-terminated UTF-16 strings.
            var bytes = new List<byte> { 0, 0, 0, 0 };
            bytes.AddRange(new byte[] { 0x81, 0x2b, 0x1f, 0xa4, 0xbe, 0xa3, 0x10, 0x19, 0x9d, 0x6e, 0x00, 0xdd, 0x01, 0x0f, 0x54, 0x02 });
            bytes.AddRange(new byte[] { 0, 0 });       // version
            bytes.AddRange(new byte[] { 0x42, 0x90 }); // MAE 2, Format 1, M 0 | U 1, R 0, L 1
            foreach (string s in new[] { "Carol", "SMTP", "carol@example.net" })
            {
                // Encoding.Unicode is UTF-16 little-endian; the two zero bytes after each string
                // terminate it.
                bytes.AddRange(System.Text.Encoding.Unicode.GetBytes(s));
                bytes.AddRange(new byte[] { 0, 0 });
            }

            // IsType fails the test unless Create returns a OneOffEntryId for these bytes.
            var id = Assert.IsType<OneOffEntryId>(EntryId.Create(bytes.ToArray()));
            Assert.True(id.IsValid);
            Assert.Equal(2, id.Mae);
            Assert.Equal(1, id.Format);
            Assert.False(id.M);
            Assert.True(id.U);
            Assert.True(id.L);
            Assert.Equal("Carol", id.DisplayName);
            Assert.Equal("SMTP", id.AddressType);
            Assert.Equal("carol@example.net", id.EmailAddress);
            // A four-byte input gives null rather than an exception.
            Assert.Null(EntryId.Create(new byte[] { 1, 0, 0, 0 }));
        }

        [Fact]
        public void TimeZoneUtilsWritesTheEasTimeZoneBlob()
        {
            // A custom zone at UTC+1 with a one-hour daylight shift that starts on the last Sunday
            // of March at 02:00 and ends on the last Sunday of October at 03:00 (week 5 means the
            // last one in the month).
            TimeZoneInfo zone = TimeZoneInfo.CreateCustomTimeZone("Test", TimeSpan.FromHours(1), "Test", "Test Standard", "Test Daylight",
                new[]
                {
                    TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(new DateTime(2000, 1, 1), DateTime.MaxValue.Date, TimeSpan.FromHours(1),
                        TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday),
                        TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday))
                });
            // The base64 text decodes to a 172-byte structure: bias 4, standard name 64, standard
            // date 16, standard bias 4, daylight name 64, daylight date 16, daylight bias 4.
            byte[] blob = Convert.FromBase64String(TimeZoneUtils.ConstructEasTimeZoneStr(zone, new DateTime(2024, 6, 1)));
            Assert.Equal(172, blob.Length);
            // The bias counts minutes as UTC minus local time, so UTC+1 gives -60.
            Assert.Equal(-60, BitConverter.ToInt32(blob, 0));
            // The standard name fills 64 bytes (32 UTF-16 characters) from offset 4 and is padded
            // with zeros, hence TrimEnd.
            Assert.Equal("Test Standard", System.Text.Encoding.Unicode.GetString(blob, 4, 64).TrimEnd('\0'));
            Assert.Equal(-60, BitConverter.ToInt32(blob, 168));     // DaylightBias
            // A null zone gives an empty string instead of a blob.
            Assert.Equal(string.Empty, TimeZoneUtils.ConstructEasTimeZoneStr(null, DateTime.Now));

            // A zone whose last rule ended (daylight saving abolished) has no daylight transitions after it.
            TimeZoneInfo.AdjustmentRule rule = zone.GetAdjustmentRules()[0];
            // Same transitions, but the rule ends before the reference date passed below, so no
            // daylight rule applies at that date.
            TimeZoneInfo abolished = TimeZoneInfo.CreateCustomTimeZone("Old", TimeSpan.FromHours(3), "Old", "Old Standard", "Old Daylight",
                new[] { TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(new DateTime(2000, 1, 1), new DateTime(2010, 12, 31), TimeSpan.FromHours(1), rule.DaylightTransitionStart, rule.DaylightTransitionEnd) });
            blob = Convert.FromBase64String(TimeZoneUtils.ConstructEasTimeZoneStr(abolished, new DateTime(2024, 6, 1)));
            // The daylight date starts at offset 4 + 64 + 16 + 4 + 64 = 152; its second field,
            // wMonth, is at 154, and 0 there means no daylight transition.
            Assert.Equal(0, BitConverter.ToUInt16(blob, 154));   // DaylightDate.wMonth
            // With no daylight rule, the daylight bias at 168 is 0 as well.
            Assert.Equal(0, BitConverter.ToInt32(blob, 168));
        }

        [Fact]
        public void ExchangeContactTaskAndEventBecomeEasAndVersit()
        {
            // Each item is a file under <root>/<mailbox>/<folder>; the ItemId values below name
            // them as mailbox/folder/file without the extension.
            string root = Path.Combine(Path.GetTempPath(), "em-items-" + Path.GetRandomFileName());
            string mailbox = Path.Combine(root, "alice@example.com");
            Directory.CreateDirectory(Path.Combine(mailbox, "Contacts"));
            Directory.CreateDirectory(Path.Combine(mailbox, "Tasks"));
            Directory.CreateDirectory(Path.Combine(mailbox, "Calendar"));
            File.WriteAllText(Path.Combine(root, "credentials.txt"), "admin:secret\n");
            // The contact sets a birthday, a business home page, one category and one child, each
            // checked in the EAS output.
            File.WriteAllText(Path.Combine(mailbox, "Contacts", "carol.json"),
                "{ \"ItemClass\": \"IPM.Contact\", \"Subject\": \"Carol\", \"GivenName\": \"Carol\", \"Surname\": \"Smith\", \"Birthday\": \"1990-05-01T00:00:00Z\", "
                + "\"BusinessHomePage\": \"http://carol.example.net\", \"Categories\": [ \"Friends\" ], \"Children\": [ \"Tom\" ] }");
            // A weekly task every second week on two days, with a due date and InProgress status.
            File.WriteAllText(Path.Combine(mailbox, "Tasks", "report.json"),
                "{ \"ItemClass\": \"IPM.Task\", \"Subject\": \"Report\", \"DueDate\": \"2026-12-31T00:00:00Z\", \"Status\": \"InProgress\", \"Body\": \"write it\", "
                + "\"Recurrence\": { \"Pattern\": \"Weekly\", \"Interval\": 2, \"DaysOfTheWeek\": [ \"Monday\", \"Friday\" ], \"StartDate\": \"2026-12-01T00:00:00Z\" } }");
            // In the JSON the \\n becomes a newline, so the body has two lines; the task output
            // must escape that newline as \n and fold the long line.
            File.WriteAllText(Path.Combine(mailbox, "Tasks", "wait.json"),
                "{ \"ItemClass\": \"IPM.Task\", \"Subject\": \"Call Bob, Ann; later\", \"Status\": \"WaitingOnOthers\", \"PercentComplete\": 50, \"Body\": \"" + new string('x', 100) + "\\nnext\" }");
            // The organizer is an IMCEAEX address, which the versit output is expected to replace
            // with a fixed placeholder address.
            File.WriteAllText(Path.Combine(mailbox, "Calendar", "meet.ics"),
                "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nSUMMARY:Meet\r\nDTSTART:20261201T090000Z\r\nRRULE:FREQ=WEEKLY;BYDAY=TU\r\n"
                + "ORGANIZER:MAILTO:IMCEAEX-_o=org@example.com\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");

            // Binds as the mailbox owner through impersonation; Url is the temp root's file URI.
            var service = new ExchangeService(ExchangeVersion.Exchange2013)
            {
                Url = new Uri(root),
                Credentials = new WebCredentials("admin", "secret"),
                ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, "alice@example.com")
            };

            string eas = new ExOldContact((Contact)Item.Bind(service, new ItemId("alice@example.com/Contacts/carol"))).GetEasBody();
            Assert.Contains("Birthday", eas);
            Assert.Contains("Carol", eas);
            // the business home page is written as WebPage (not as BussinessHomePage), each category once inside Categories, the children inside Children
            Assert.Contains("<Contacts:WebPage>http://carol.example.net</Contacts:WebPage>", eas);
            Assert.DoesNotContain("BussinessHomePage", eas);
            Assert.Single(eas.Split('\n'), l => l.Contains("Category>Friends<"));
            Assert.Contains("<Children>", eas);

            // TaskWrapper writes the task as a VTODO; the asserts include CRLF so that a match
            // cannot run on into the next property.
            string todo = new TaskWrapper(new ExTask((Task)Item.Bind(service, new ItemId("alice@example.com/Tasks/report")))).GetItemBody();
            Assert.Contains("BEGIN:VTODO\r\n", todo);
            Assert.Contains("SUMMARY:Report\r\n", todo);
            // A due date with no time part is written as a DATE value.
            Assert.Contains("DUE;VALUE=DATE:20261231\r\n", todo);
            // InProgress maps to IN-PROCESS.
            Assert.Contains("STATUS:IN-PROCESS\r\n", todo);

            // a waiting task is in process, the percentage an integer, the subject escaped, long lines folded
            string waiting = new TaskWrapper(new ExTask((Task)Item.Bind(service, new ItemId("alice@example.com/Tasks/wait")))).GetItemBody();
            Assert.Contains("STATUS:IN-PROCESS\r\n", waiting);
            Assert.Contains("PERCENT-COMPLETE:50\r\n", waiting);
            Assert.Contains("SUMMARY:Call Bob\\, Ann\\; later\r\n", waiting);
            // Removing CRLF plus a space unfolds the lines, so the escaped newline and the text
            // after it are checked on the unfolded output.
            Assert.Contains("\\nnext\r\n", waiting.Replace("\r\n ", ""));
            Assert.All(waiting.Split(new[] { "\r\n" }, StringSplitOptions.None), l => Assert.True(l.Length <= 75));

            // ExVersitItem writes the calendar item back as versit text; its recurrence rule
            // passes through unchanged.
            string versit = new ExVersitItem(Item.Bind(service, new ItemId("alice@example.com/Calendar/meet"))).GetVersit();
            Assert.Contains("RRULE:FREQ=WEEKLY;BYDAY=TU\r\n", versit);
            Assert.Contains("ORGANIZER:MAILTO:nonexistent@example.com\r\n", versit);
        }

        [Fact]
        public void RelativeRecurrenceBecomesRRuleAndEasPattern()
        {
            // The second Tuesday of every month, ending after five occurrences.
            var recurrence = new FakeRecurrence
            {
                RecurrenceType = RecurrenceType.MonthlyRelative, DayOfTheWeek = DayOfTheWeek.Tuesday, DayOfTheWeekIndex = DayOfTheWeekIndex.Second,
                IsInterval = true, Interval = 1, HasEnd = true, NumberOfOccurrences = 5
            };
            // The single contact is expected to come out as a required ATTENDEE line.
            var task = new FakeTask { Recurrence = recurrence, Contacts = new StringList(new[] { "bob@example.com" }), DisplayCc = "Bob" };

            // Relative monthly patterns threw "not supported", BYSETPOS printed the index name (Second) and a numbered series had no COUNT.
            string todo = new TaskWrapper(task).GetItemBody();
            // Index Second becomes BYSETPOS=2 and NumberOfOccurrences becomes COUNT=5.
            Assert.Contains("RRULE:FREQ=MONTHLY;INTERVAL=1;BYDAY=TU;BYSETPOS=2;COUNT=5\r\n", todo);
            Assert.Contains("ATTENDEE;ROLE=REQ-PARTICIPANT:mailto:bob@example.com\r\n", todo);
            recurrence.RecurrenceType = RecurrenceType.YearlyRelative;
            recurrence.DayOfTheWeekIndex = DayOfTheWeekIndex.Last;
            recurrence.Month = Month.March;
            // Last becomes BYSETPOS=-1, and March adds BYMONTH=3 ahead of BYDAY.
            Assert.Contains("RRULE:FREQ=YEARLY;INTERVAL=1;BYMONTH=3;BYDAY=TU;BYSETPOS=-1;COUNT=5\r\n", new TaskWrapper(task).GetItemBody());

            // The EAS RecurrenceType is the pattern's number (it was the object's type name); every pattern keeps its interval.
            recurrence.Interval = 2;
            // The XML is written in the Calendar namespace, with WriteRecurrence called inside an
            // open ApplicationData element.
            var writer = new EasWriter("Calendar");
            writer.OpenElement("ApplicationData");
            writer.WriteRecurrence(recurrence, EasWriter.DateFormat.Eas);
            writer.CloseElement();
            string eas = writer.ToString();
            // YearlyRelative is EAS type 6; in the day-of-week bitmask Sunday is 1, Monday 2 and
            // Tuesday 4, and Instance 5 is the last week.
            Assert.Contains("RecurrenceType>6<", eas);
            Assert.Contains("Occurrences>5<", eas);
            Assert.Contains("MonthOfYear>3<", eas);
            Assert.Contains("DayOfWeekMask>4<", eas);
            Assert.Contains("Instance>5<", eas);
            Assert.Contains("Interval>2<", eas);

            // No recurrence writes no Recurrence element.
            var single = new EasWriter("Calendar");
            // A NoRecurrence pattern writes nothing, not even an empty element.
            single.WriteRecurrence(new FakeRecurrence { RecurrenceType = RecurrenceType.NoRecurrence }, EasWriter.DateFormat.Eas);
            Assert.DoesNotContain("Recurrence", single.ToString());
        }

        [Fact]
        public void SimpleHtmlParserKeepsTheTextOfBodyLines()
        {
            // Only the text between the body tags is kept, one line per source line with the tags
            // removed, &nbsp; turned into a space and each line ended by Environment.NewLine; the
            // head's title is left out. The second case shows a body tag in capitals with
            // attributes is still found, and an untagged text line is kept.
            var parser = new SimpleHtmlParser();
            Assert.Equal("Hello world" + Environment.NewLine + "Bye" + Environment.NewLine,
                parser.GetInnerText("<html>\n<head><title>T</title></head>\n<body>\n<p>Hello&nbsp;world</p>\n<div>Bye</div>\n</body>\n</html>"));
            // Null input gives an empty string.
            Assert.Equal(string.Empty, parser.GetInnerText(null));

            // A body tag with attributes or capitals, and a plain text line.
            Assert.Equal("Hi" + Environment.NewLine + "plain text" + Environment.NewLine,
                parser.GetInnerText("<HTML>\n<BODY class=\"x\">\n<p>Hi</p>\nplain text\n</BODY>\n</HTML>"));
        }

        /// <summary>
        /// Settable members let one instance be changed between asserts; DaysOfTheWeek defaults to
        /// an empty array instead of null.
        /// </summary>
        private class FakeRecurrence : IRecurrence
        {
            public RecurrenceType RecurrenceType { get; set; }
            public IEnumerable<DayOfTheWeek> DaysOfTheWeek { get; set; } = new DayOfTheWeek[0];
            public int DayOfMonth { get; set; }
            public DayOfTheWeek DayOfTheWeek { get; set; }
            public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
            public Month Month { get; set; }
            public bool HasEnd { get; set; }
            public int? NumberOfOccurrences { get; set; }
            public DateTime? EndDate { get; set; }
            public bool IsInterval { get; set; }
            public int Interval { get; set; }
        }

        /// <summary>
        /// Fixed values except Contacts, DisplayCc and Recurrence, which the test sets; IsRecurring
        /// is true to match the recurrence it carries.
        /// </summary>
        private class FakeTask : ITask
        {
            public string Id => "task-1";
            public string Subject => "Pay";
            public string ItemClass => "IPM.Task";
            public MimeContent MimeContent => null;
            public DateTime? DateTimeCreated => null;
            public bool IsDraft => false;
            public bool IsResend => false;
            public long TotalSize => 0;
            public bool HasAttachments => false;
            public IAttachmentCollection Attachments => null;
            public IService Service => null;
            public StringList Categories => new StringList();
            public int ChangeCount => 1;
            public DateTime? CompleteDate => null;
            public StringList Contacts { get; set; }
            public string DisplayCc { get; set; }
            public DateTime? DueDate => null;
            public Importance Importance => Importance.Normal;
            public bool IsComplete => false;
            public bool IsRecurring => true;
            public DateTime? LastModifiedTime => null;
            public string Owner => "alice@example.com";
            public double PercentComplete => 0;
            public IRecurrence Recurrence { get; set; }
            public DateTime? ReminderDueBy => null;
            public Sensitivity Sensitivity => Sensitivity.Normal;
            public DateTime? StartDate => null;
            public TaskStatus? Status => null;
            public string TextBody => null;
        }
    }
}
