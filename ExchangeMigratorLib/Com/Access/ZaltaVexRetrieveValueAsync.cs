/*
 * Reads a ZaltaVex server's configuration through ZaltaVexApi properties, for either the source or
 * the target server as chosen at construction. DoOperation loads the version, OS, config and
 * storage paths, groupware superuser credentials and archive settings into the public properties.
 * Each problem adds a message to m_errors instead of throwing. For the source server it also reads
 * the webmail settings file over an RCP connection. UpdateMigratorSettings then copies the
 * gathered values into the shared MigratorSettings instance, so it belongs after the operation has
 * run.
 */
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Enums;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;
using System;

namespace Zaltavex.ExchangeMigratorLib.Com.Access
{
    public class ZaltaVexRetrieveValueAsync : AsyncOperationBase
    {
        /// <summary>
        /// Set once in the constructor; it selects which credentials DoOperation uses and which
        /// group of MigratorSettings properties UpdateMigratorSettings writes.
        /// </summary>
        private readonly bool m_sourceServer;
        public string ArchiveImapName { get; private set; }
        public string ArchivePath { get; private set; }
        public string MailPath { get; private set; }
        public string ConfigPath { get; private set; }
        public string WebmailSettings { get; private set; }
        public string Backup { get; private set; }
        public ZaltaVexServerOs ServerOs { get; private set; }
        public string GwSuperUser { get; private set; }
        public string GwSuperPass { get; private set; }
        public string Version { get; private set; }
        /// <summary>
        /// True when the server returned a non-empty mail path; an exception anywhere in
        /// DoOperation resets it to false, even if the mail path was already read.
        /// </summary>
        public bool Success { get; private set; }

        public ZaltaVexRetrieveValueAsync(bool sourceServer)
        {
            m_sourceServer = sourceServer;
        }

        /// <summary>
        /// Source and target store different subsets: only the source keeps Backup and
        /// WebmailSettings, and only the target keeps the archive folder name and path.
        /// </summary>
        public void UpdateMigratorSettings()
        {
            if (m_sourceServer)
            {
                MigratorSettings.Instance.ZaltavexSourceOsType = ServerOs;
                MigratorSettings.Instance.ZaltavexSourceMailPath = MailPath;
                MigratorSettings.Instance.ZaltavexSourceGlobalBackup = Backup;
                MigratorSettings.Instance.ZaltavexSourceWebmailSettings = WebmailSettings;
                MigratorSettings.Instance.ZaltavexSourceConfigPath = ConfigPath;
                MigratorSettings.Instance.ZaltavexSourceGwSuperUser = GwSuperUser;
                MigratorSettings.Instance.ZaltavexSourceGwSuperPass = GwSuperPass;
                MigratorSettings.Instance.ZaltavexSourceVersion = Version;
            }
            else
            {
                MigratorSettings.Instance.ZaltavexServerOsType = ServerOs;
                // An empty or missing archive IMAP name falls back to "Archive".
                MigratorSettings.Instance.ZaltavexServerArchiveImapName = string.IsNullOrEmpty(ArchiveImapName) ? "Archive" : ArchiveImapName;
                // Trailing backslashes are stripped, so "D:\Archive\\" becomes "D:\Archive"; a
                // null path stays null.
                MigratorSettings.Instance.ZaltavexServerArchivePath = ArchivePath?.TrimEnd('\\');
                MigratorSettings.Instance.ZaltavexServerMailPath = MailPath;
                MigratorSettings.Instance.ZaltavexServerConfigPath = ConfigPath;
                MigratorSettings.Instance.ZaltavexServerGwSuperUser = GwSuperUser;
                MigratorSettings.Instance.ZaltavexServerGwSuperPass = GwSuperPass;
                MigratorSettings.Instance.ZaltavexServerVersion = Version;
            }
        }

        protected override void DoOperation()
        {
            try
            {
                var credentials = m_sourceServer ? MigratorSettings.Instance.GetZaltaVexSourceLoginCredentials() : MigratorSettings.Instance.GetZaltaVexTargetLoginCredentials();

                var api = new ZaltaVexApi(credentials);

                string version = api.GetProperty("C_Version");

                // With no version reply, a fixed default is stored and an error recorded, but the
                // remaining properties are still read.
                if (string.IsNullOrEmpty(version))
                {
                    Version = "12.2.0.0";
                    m_errors.Add("C_Version property not received");
                }
                else
                {
                    // Only the first space-separated token is parsed, e.g. "12.3.1 build" gives
                    // 12.3.1; System.Version throws on a malformed token, which the outer catch
                    // turns into an error with Success = false.
                    var splittedVersion = version.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    var iwVersion = splittedVersion.Length == 0 ? new System.Version() : new System.Version(splittedVersion[0]);
                    Version = new System.Version(iwVersion.Major, iwVersion.Minor, Math.Max(iwVersion.Build, 0), Math.Max(iwVersion.Revision, 0)).ToString();

                    if (iwVersion.Major < 12)
                        m_errors.Add("ZaltaVex Server is tool old");

                    if (!m_sourceServer)
                    {
                        // For a target server older than 12.3 (any major below 12, or 12.0 to
                        // 12.2), the timezone property is stored as an integer shift; a
                        // non-numeric value throws and is caught below.
                        if (iwVersion.Minor < 3 && iwVersion.Major == 12 || iwVersion.Major < 12)
                        {
                            MigratorSettings.Instance.TargetTzShift = Convert.ToInt32(api.GetProperty("c_timezone"));
                        }
                    }
                }

                var os = api.GetProperty("C_OS");
                ConfigPath = api.GetProperty("C_ConfigPath");
                Backup = api.GetProperty("C_Backup");
                MailPath = api.GetProperty("C_System_Storage_Dir_MailPath");
                GwSuperUser = api.GetProperty("C_GW_SuperUser");
                GwSuperPass = api.GetProperty("C_GW_SuperPass");
                ArchivePath = api.GetProperty("c_system_tools_autoarchive_path");
                ArchiveImapName = api.GetProperty("c_system_tools_autoarchive_imaparchivename");
                // Success is decided here, before the OS check, so a missing C_OS still leaves it
                // true when the mail path is present.
                Success = !string.IsNullOrEmpty(MailPath);

                if (string.IsNullOrEmpty(os))
                {
                    m_errors.Add("C_OS property not provided");
                    return;
                }

                // "0" maps to Windows, "1" to Linux, and any other non-empty value to OS X.
                switch (os)
                {
                    case "0":
                        ServerOs = ZaltaVexServerOs.OsWindows;
                        break;

                    case "1":
                        ServerOs = ZaltaVexServerOs.OsLinux;
                        break;

                    default:
                        ServerOs = ZaltaVexServerOs.OsOsx;
                        break;
                }

                // The remaining step, reading the webmail settings file, applies only to the
                // source server.
                if (!m_sourceServer)
                    return;

                if (string.IsNullOrEmpty(ConfigPath))
                {
                    m_errors.Add("Cannot read White Labeling. ConfigPath not provided");
                    return;
                }

                // The normalised Version from above is handed to the RCP client, so this step
                // depends on the version handling earlier in the method.
                var rcpWrapper = RcpUtils.InitRcpClient(credentials, Version, null);

                if (rcpWrapper == null)
                {
                    m_errors.Add("Failed to open RCP connection. Cannot read server settings");
                    return;
                }

                // Every exit from here, including the early returns, disconnects the RCP client
                // through the finally block.
                try
                {
                    string path = RcpUtils.GetGlobalConfigPath(ConfigPath, @"_webmail/settings.xml", ServerOs);

                    if (string.IsNullOrEmpty(path))
                    {
                        m_errors.Add("Missing path to webmail settings file.");
                        return;
                    }

                    string fileContent = null;
                    // On success WebmailSettings receives the raw file text; on failure it is left
                    // unchanged.
                    if (!rcpWrapper.ReadFileContent(path, ref fileContent))
                    {
                        m_errors.Add("Failed to read content of webmail settings file.");
                        return;
                    }

                    WebmailSettings = fileContent;
                }
                finally
                {
                    rcpWrapper.Disconnect();
                }
            }
            catch (Exception e)
            {
                // Any exception records its message and marks the operation unsuccessful;
                // properties assigned before the exception keep their values.
                m_errors.Add(e.Message);
                Success = false;
            }
        }
    }
}
