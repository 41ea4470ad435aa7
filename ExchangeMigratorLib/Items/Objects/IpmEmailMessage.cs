/*
 * Migrates e-mail messages to an IMAP folder in two steps. SaveItem does not write to the target:
 * it checks the item, fetches its MIME content into m_mimeContent, and has AnalyzeMessage pick the
 * time stamp kept in m_fileCreated. FlushItem then appends that content, with the wrapper's IMAP
 * flags and that stamp, to the parent mail folder. On a timeout or socket error it reconnects and
 * retries once. Load must have set an EmailMessageWrapper and SaveItem must have succeeded before
 * FlushItem, which otherwise reports missing MIME content.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ZaltavexUtils.Log;
using Microsoft.Exchange.WebServices.Data;
using ImapX;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    public class IpmEmailMessage : IpmItemBase
    {
        #region Private attributes
        /// <summary>
        /// Only the first 32768 bytes of the MIME content are decoded when searching for a Date
        /// line.
        /// </summary>
        private const int HeaderParsingLimit = 32768;

        /// <summary>
        /// Stamp passed to Append; AnalyzeMessage sets it, already shifted to the configured target
        /// zone offset.
        /// </summary>
        DateTime m_fileCreated;
        /// <summary>
        /// Held between SaveItem and FlushItem; a successful append sets it back to null.
        /// </summary>
        MimeContent m_mimeContent;
        /// <summary>
        /// Set on the first retried flush and not cleared in this class, so one instance retries at
        /// most once over its lifetime.
        /// </summary>
        bool m_flushRetried = false;

        #endregion

        #region Constructor

        #region static regex expression compilation

        // Date: Fri, 29 May 2009 18:01:43 +0200
        static readonly Regex m_dateTimeRegex = new Regex(@"^[ ]*Date:[ ]*([A-Za-z]+,[ ][0-9]+[ ][A-Za-z]+[ ][0-9]+[ ][0-9]+:[0-9]+:[0-9]+[ ]\+[0-9]+).*$", RegexOptions.IgnoreCase);

        #endregion

        /// <summary>
        /// GetFileName uses the extension imap. A parent that is not an IpfMailFolder makes
        /// construction throw, with the folder path and item subject in the message.
        /// </summary>
        public IpmEmailMessage(IpfStoreableFolderBase parentFolder, IItem item, string oid, string itemName = "IpmEmailMessage")
            : base(parentFolder, item, oid, itemName)
        {
            m_extension = "imap";

            if (!(parentFolder is IpfMailFolder)) throw new Exception("Parent folder " + parentFolder.FullPath + " is not Mail Folder. Cannot save item " + item.Subject);
        }

        #endregion

        /// <summary>
        /// Builds the flag bits written into file names: Draft from the item, Read from the
        /// wrapper, and Recent when the item is a resend; with none of these set the result is 0.
        /// </summary>
        private int CreateEmailFlags()
        {
            EmailMessageWrapper wrapper = (EmailMessageWrapper)m_itemWrapper;

            int flags = 0;

            if (m_item.IsDraft) flags |= (int)MessageFlags.Draft;
            if (wrapper.IsRead) flags |= (int)MessageFlags.Read;

            if (m_item.IsResend) flags |= (int)MessageFlags.Recent;

            return flags;
        }

        /// <summary>
        /// Picks the stamp in this order: the item's DateTimeCreated when present; else the first
        /// line matching the Date pattern, parsed and turned to UTC; else the current UTC time. The
        /// finally block applies the zone shift to whichever value won, even after the early
        /// returns.
        /// </summary>
        private void AnalyzeMessage()
        {
            try
            {
                // first fallback, use DateTimeCreated, which is stored in the item itself
                if (m_item.DateTimeCreated != null)
                {
                    m_fileCreated = m_item.DateTimeCreated.Value;

                    m_log.WriteLog(LogLevel.INFORMATION, string.Format("Using file time {0} for ID={1}.", m_fileCreated, m_item.Id));

                    return;
                }

                // try to parse received header
                string[] headers = Encoding.UTF8.GetString(m_mimeContent.Content, 0, Math.Min(m_mimeContent.Content.Length, HeaderParsingLimit)).Split(new []{ "\r\n" }, StringSplitOptions.RemoveEmptyEntries);;

                foreach (string header in headers)
                {
                    try
                    {
                        // The pattern needs a day name and comma, day, month name, year, time and
                        // an offset with a plus sign, as in Mon, 1 Jun 2015 08:00:00 +0100. A
                        // minus offset does not match, so that line is skipped.
                        Match m = m_dateTimeRegex.Match(header);
                        if (m.Success && m.Groups.Count > 1)
                        {
                            m_fileCreated = DateTime.Parse(m.Groups[1].Value.Trim()).ToUniversalTime();

                            m_log.WriteLog(LogLevel.INFORMATION, string.Format("Using file time {0} from header {1} for ID={2}.", m_fileCreated, header, m_item.Id));

                            return;
                        }
                    }
                    catch (Exception exc)
                    {
                        // A line that matches but fails DateTime.Parse is logged, and the scan
                        // moves to the next line.
                        m_log.WriteLog(LogLevel.ERROR, "Failed to extract file time from '" + header + "'. Error: " + exc.Message);
                    }
                }

                // extracting time failed, fallback to current time
                m_log.WriteLog(LogLevel.ERROR, "Failed to extract file time, using UTC now for ID=" + m_item.Id + ".");

                m_fileCreated = DateTime.UtcNow;
            }
            finally
            {
                // set app timezone shift
                TimeSpan tz = TimeZoneInfo.Local.GetUtcOffset(m_fileCreated);
                // TargetTzShift is in seconds. A value of 0, or one equal to the local offset at
                // that time, leaves the stamp unchanged. Example: local offset +1 h (3600 s) and
                // TargetTzShift 7200 give a difference of 1 h, so 10:00 becomes 11:00.
                if (MigratorSettings.Instance.TargetTzShift != 0 && MigratorSettings.Instance.TargetTzShift != tz.TotalSeconds)
                {
                    TimeSpan targetTzShift = new TimeSpan(0, 0, MigratorSettings.Instance.TargetTzShift);
                    tz = targetTzShift - tz;
                    m_fileCreated = m_fileCreated.AddHours(tz.TotalHours);
                }
            }
        }

        #region IpmItemBase members

        /// <summary>
        /// Example: 2 Sep 2014 17:17:13.5380 with flags 0 gives 201409021717135380-00000000.imap.
        /// ffff writes four fraction digits, and X8 writes the flags as eight hex digits.
        /// </summary>
        public override string GetFileName(DateTime date)
        {
            // imap filename
            // 20140902171713538-00000000.imap

            // imap date will use timestamp as additional info
            return string.Format("{0:yyyyMMddHHmmssffff}-{1:X8}.{2}", date, CreateEmailFlags(), m_extension);
        }

        public override void Load(bool load)
        {
            DoLoad<IEmailMessage, EmailMessageWrapper>(load, (item) =>
            {
                return new EmailMessageWrapper(item);
            });
        }

        /// <summary>
        /// Flushes item.
        /// </summary>
        public override bool FlushItem()
        {
            IpfMailFolder parentFolder = ParentFolder as IpfMailFolder;

            try
            {
                SocketError = false;

                if (parentFolder == null)
                {
                    m_log.WriteLog(LogLevel.ERROR, "Parent folder is not mail folder. Cannot flush e-mail message");
                    MasterObjectStatistics.SetItemStatus(ParentFolder.Fid, m_item.Id, Statistics.StatusType.Error, "Target folder is not mail folder");
                    return false;
                }

                if (m_mimeContent == null)
                {
                    m_log.WriteLog(LogLevel.ERROR, "Cannot flush e-mail message. Missing mime content.");
                    MasterObjectStatistics.SetItemStatus(ParentFolder.Fid, m_item.Id, Statistics.StatusType.Error, "Missing mime content");
                    return false;
                }

                if (!parentFolder.TargetFolderExists())
                {
                    m_log.WriteLog(LogLevel.ERROR, "Target folder doesn't exist. Item skipped");
                    MasterObjectStatistics.SetItemStatus(ParentFolder.Fid, m_item.Id, Statistics.StatusType.Error, "Target folder doesn't exist");
                    return false;
                }

                // send it to imap
                string statusErr;
                // ImapFlags come from the wrapper, not from CreateEmailFlags. On failure,
                // statusErr carries the reason recorded below.
                bool success = parentFolder.Append(m_mimeContent, ((EmailMessageWrapper) m_itemWrapper).ImapFlags, m_fileCreated, out statusErr);
                if (success)
                {
                    // On success the content is released, and the item is marked Done and
                    // deletable.
                    m_mimeContent = null;
                    Statistics.ChangeState(MasterObjectStatistics, ParentFolder.Fid, m_item.Id, Statistics.MigrationState.Done);
                    m_canBeDeleted = true;
                    return true;
                }

                // statusErr should be there...
                if (String.IsNullOrEmpty(statusErr)) statusErr = "Unspecified error";
                MasterObjectStatistics.SetItemStatus(ParentFolder.Fid, m_item.Id, Statistics.StatusType.Error, statusErr);

                return false;
            }
            catch (Exception exc)
            {
                string errMsg = "Other error";

                // SocketException children are often happened
                if (exc is TimeoutException)
                {
                    TimeoutError = true;
                    errMsg = "Timeout error";
                }
                else if (CheckSocketException(exc))
                {
                    errMsg = "Socket error";
                }

                // On a timeout or socket error, up to three reconnects are tried, each after a
                // one-second pause, stopping at the first success. The flush then runs again once
                // whether or not a reconnect worked, and that call's result is returned.
                if (SocketError || TimeoutError)
                {
                    m_log.WriteLog(LogLevel.ERROR, "Timeout or socket error occured, while tried to flush e-mail message to IMAP server. I'll try to reconnect to IMAP server");

                    int retry = 3;
                    bool reconnected = false;

                    while (retry > 0 && reconnected == false)
                    {
                        retry--;

                        // wait a bit to restore a connection
                        System.Threading.Thread.Sleep(1000);

                        reconnected = parentFolder.MasterObject.InitTargetImapService();
                    }   

                    // retry the flush once
                    if (!m_flushRetried)
                    {
                        m_flushRetried = true;
                        // Because m_flushRetried is already true, a failure inside this call goes
                        // on to logging and the error status instead of recursing again.
                        return FlushItem();
                    }
                }
                // normal Exception might provide additional clue, what happened
                else
                {
                    errMsg = exc.Message;
                }

                m_log.WriteLog(LogLevel.ERROR, string.Format("Unable to save message: {0}. Error: {1}", m_mimeContent, LogUtils.DumpException(exc)));
                MasterObjectStatistics.SetItemStatus(ParentFolder.Fid, UniqueId, Statistics.StatusType.Error, errMsg);
                // m_mimeContent is not cleared on failure.
                m_canBeDeleted = false;

                return false;
            }
        }
        #endregion

        #region IpmGroupwareItemBase members

        /// <summary>
        /// Prepares the message for FlushItem rather than sending it. Each early return records a
        /// status, logs, and marks the item not deletable. A subject equal to Migrator: Fail Me, in
        /// any letter case, is refused with a Warning status.
        /// </summary>
        public override bool SaveItem(MigrationContext context)
        {
            SetMigrationContext(context);

            if (m_item.Subject != null && m_item.Subject.Equals("Migrator: Fail Me", StringComparison.OrdinalIgnoreCase))
            {
                Statistics.SetItemStatus(MasterObjectStatistics, ParentFolder.Fid, m_item.Id, Statistics.StatusType.Warning, "Intentionally failed item migration");
                m_log.WriteLog(LogLevel.ERROR, "Intentionally failed item migration");
                m_canBeDeleted = false;
                return false;
            }

            if (ParentFolder == null)
            {
                Statistics.SetItemStatus(MasterObjectStatistics, ParentFolder.Fid, m_item.Id, Statistics.StatusType.Error, "Missing parent folder");
                m_log.WriteLog(LogLevel.ERROR, "Unable to save message, because it has no parent folder");
                m_canBeDeleted = false;
                return false;
            }

            EmailMessageWrapper wrapper = m_itemWrapper as EmailMessageWrapper;

            if (wrapper == null)
            {
                Statistics.SetItemStatus(MasterObjectStatistics, ParentFolder.Fid, m_item.Id, Statistics.StatusType.Error, "Invalid wrapper object");
                m_log.WriteLog(LogLevel.ERROR, "Unable to save message, because it has different type as its wrapper (" + m_itemWrapper.GetType().Name + ")");
                m_canBeDeleted = false;
                return false;
            }

            // get mime content
            m_mimeContent = m_item.MimeContent;

            if (m_mimeContent == null)
            {
                Statistics.SetItemStatus(MasterObjectStatistics, ParentFolder.Fid, m_item.Id, Statistics.StatusType.Error, "Empty content of the message");
                m_log.WriteLog(LogLevel.ERROR, "Empty content of the message ID=" + m_item.Id + ". Cannot save it to folder " + ParentFolder.FullPath);
                m_canBeDeleted = false;
                return false;
            }

            try
            {
                AnalyzeMessage();
                // The recorded data size is the raw MIME length in bytes.
                ulong dataSize = (ulong)m_mimeContent.Content.Length;
                Statistics.AddDataSize(MasterObjectStatistics, ParentFolder.Fid, m_item.Id, dataSize);

                return true;
            }
            catch (Exception exc)
            {
                Statistics.SetItemStatus(MasterObjectStatistics, ParentFolder.Fid, m_item.Id, Statistics.StatusType.Error, exc.Message);
                m_log.WriteLog(LogLevel.ERROR, "Unable to save message: " + LogUtils.DumpException(exc));
                m_canBeDeleted = false;
                return false;
            }
        }
        #endregion

        #region Items Default Operations
        /// <summary>
        /// Always false, so messages are never deleted through this method.
        /// </summary>
        public override bool DeleteItem()
        {
            // email message Delete is not supported
            return false;
        }
        #endregion
    }
}
