/*
 * Stores migrated messages as files in a folder on an archive server reached through an RCP
 * client, behind the ITargetFolder interface. The client is connected lazily: Exists,
 * AppendMessage and CreateFolder each connect first if no client instance is held yet. They fail
 * softly by returning false or null if that connection cannot be made. CreateFolder hands its
 * client reference on to the child folder it returns.
 */
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.IMAP;
using Zaltavex.ExchangeMigratorLib.Utils;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using RcpClientWrapperImport;
using LogLevel = Zaltavex.ZaltavexUtils.Log.LogLevel;
using System;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex
{
    public class ArchiveFolder : ITargetFolder
    {
        /// <summary>
        /// Stays null until the first call that needs the server; it can also hold a reference
        /// whose Instance is null after a failed connect, which the next call treats as a reason to
        /// connect again.
        /// </summary>
        private SharedReference<IRcpClientWrapper8> m_rcpClient;
        private Helper m_log;
        public string TargetPath { get; }
        public ArchiveFolder(string path)
        {
            m_log = new Helper($"ArchiveFolder-({path})");
            TargetPath = path;
        }

        /// <summary>
        /// Accepts any IMAP service, including null, because this target writes over RCP rather
        /// than IMAP.
        /// </summary>
        public bool CheckTargetImapService(ImapService targetImapService)
        {
            return true;
        }
        public bool Exists()
        {
            if (m_rcpClient?.Instance == null && !ConnectRcpClient())
            {
                m_log.WriteLog(LogLevel.ERROR, $"Cannot check existence of archive folder {TargetPath}. Failed to init RCP client");
                return false;
            }
            return m_rcpClient.Instance.CheckFolder(TargetPath);
        }
        /// <summary>
        /// On success error is an empty string and uid is always left null.
        /// </summary>
        public bool AppendMessage(byte[] content, out string uid, out String error, List<string> imapFlags, DateTime fileCreated)
        {
            uid = null;
            if (m_rcpClient?.Instance == null && !ConnectRcpClient())
            {
                m_log.WriteLog(LogLevel.ERROR, $"Cannot append message to archive folder {TargetPath}. Failed to init RCP client");
                error = "Failed to init RCP client";
                return false;
            }
            string tgtpath;
            string existing = null;
            // The "ffff" format has a resolution of 0.1 ms, which is 1000 ticks, so each retry
            // raises the last name digit by one (…1234 becomes …1235) until ReadFileContent
            // reports no readable file at that path.
            do // a file of the same time is another message: take the next free time
            {
                tgtpath = RcpUtils.SlashTarget(TargetPath + "/" + fileCreated.ToString("yyyyMMddHHmmssffff") + "-00000002.imap");
                fileCreated = fileCreated.AddTicks(1000);
            }
            while (m_rcpClient.Instance.ReadFileContent(tgtpath, ref existing));
            m_log.WriteLog(LogLevel.DEBUG, string.Format("Going to save {0}B to archive file {1} ...", content.Length, tgtpath));
            // The RCP write call takes the binary body as Base64 text.
            string base64Content = Convert.ToBase64String(content);
            var success = m_rcpClient.Instance.WriteBinaryFileContent(tgtpath, base64Content);
            error = success ? string.Empty : "Failed to write file over RCP";
            return success;
        }
        public ITargetFolder CreateFolder(string name)
        {
            if (m_rcpClient?.Instance == null && !ConnectRcpClient())
            {
                m_log.WriteLog(LogLevel.ERROR, $"Cannot create archive folder {name} in {TargetPath}. RCP client is not connected");
                return null;
            }
            // With an empty TargetPath the bare name is used, so no leading slash is added for a
            // top-level folder.
            var newPath = string.IsNullOrEmpty(TargetPath) ? name : RcpUtils.SlashTarget($"{TargetPath}/{name}");

            if (!m_rcpClient.Instance.CreateFolder(newPath)) return null;

            // The child gets a reference built from this folder's client rather than opening its
            // own connection.
            return new ArchiveFolder(newPath)
            {
                m_rcpClient = new SharedReference<IRcpClientWrapper8>(m_rcpClient)
            };
        }

        /// <summary>
        /// Credentials and server version are read from the migrator settings on each call. The
        /// callback disconnects the client, presumably when the shared reference releases it.
        /// </summary>
        private bool ConnectRcpClient()
        {
            m_rcpClient = new SharedReference<IRcpClientWrapper8>
                (RcpUtils.InitRcpClient(MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials(), MigratorSettings.Instance.ZaltavexServerVersion, null),
                () => { m_rcpClient.Instance.Disconnect(); });
            return m_rcpClient?.Instance != null;
        }
    }
}
