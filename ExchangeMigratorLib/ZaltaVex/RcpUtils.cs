/*
 * Helpers for reaching a server through the RCP client wrapper: opening a connection, building
 * config file paths, and reading or writing files. Paths are joined with Path.Combine and then
 * have their separators rewritten to suit the source or target OS type set in MigratorSettings.
 * The write helpers share WriteConfigFile, which checks content, then the client, then the path.
 * It logs each failure and does not throw.
 */
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Enums;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using RcpClientWrapperImport;
using System;
using System.IO;
using LogLevel = Zaltavex.ZaltavexUtils.Log.LogLevel;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex {
    public class RcpUtils {
        private static Helper m_log = new Helper("RcpUtils");

        /// <summary>
        /// Returns a connected client or null. A false Connect result and any exception are both
        /// logged and turned into null, so callers must check for null. When no callback is given,
        /// log output goes to an RcpLogCallback named after the host.
        /// </summary>
        public static IRcpClientWrapper8 InitRcpClient(LoginCredentials credentials, string serverVersion, ILogCallback logCb = null) {
            try {
                var rcpClient = new RcpClientWrapper8();
                rcpClient.SetLogCallback(logCb ?? new RcpLogCallback(credentials.Hostname));
                if (!rcpClient.Connect(credentials.Hostname, (ushort)credentials.HttpPort, credentials.HttpUseTls, credentials.Username, credentials.Password, serverVersion)) {
                    m_log.WriteLog(LogLevel.Error, $"Failed to initialize RCP connection to {credentials.Hostname}:{(ushort)credentials.HttpPort}");
                    return null;
                }
                return rcpClient;
            } catch(Exception e) {
                m_log.WriteLog(LogLevel.Error, $"Failed to init RCP client. Error: {e.Message}");
                return null;
            }
        }
        /// <summary>
        /// Get path in file system of specified server config file
        /// </summary>
        /// <param name="configRootPath">Root directory of ZaltaVex config folder</param>
        /// <param name="filename">Full name of config file</param>
        /// <returns>Path to file in file system</returns>
        public static string GetGlobalConfigPath(string configRootPath, string filename, ZaltaVexServerOs osType) {
            return SlashPath(osType, Path.Combine(configRootPath, filename));
        }

        public static string GetGlobalConfigTargetPath(string filename) {
            return SlashTarget(Path.Combine(MigratorSettings.Instance.ZaltavexServerConfigPath, filename));
        }

        public static string GetAccountFileSourcePath(string accountName, string filename) {
            // A null accountName throws inside GetAccountFilePath when it is split.
            return SlashSource(GetAccountFilePath(MigratorSettings.Instance.ZaltavexSourceMailPath, accountName, filename));
        }

        /// <summary>
        /// The setter runs only when the read succeeds, so on failure the caller's existing value
        /// stays as it was.
        /// </summary>
        public static void ReadFileContent(IRcpClientWrapper8 rcpClient, string path, Action<string> setter) {
            string content = null;
            if (rcpClient.ReadFileContent(path, ref content)) {
                setter(content);
            }
        }

        public static void ReadAccountConfigFile(string targetAddress, IRcpClientWrapper8 rcpClient, Action<string> setter, string filename) {
            ReadFileContent(rcpClient, GetAccountFileTargetPath(targetAddress, filename), setter);
        }

        public static void WriteGlobalConfigFile(IRcpClientWrapper8 rcpClient, string content, string filename) {
            // The path lambda is evaluated only after the content and client checks pass.
            WriteConfigFile("Server", rcpClient, content, filename, () => { return GetGlobalConfigTargetPath(filename); });
        }

        public static void WriteAccountConfigFile(string targetAddress, IRcpClientWrapper8 rcpClient, string content, string filename) {
            WriteConfigFile(targetAddress, rcpClient, content, filename, () => { return GetAccountFileTargetPath(targetAddress, filename); });
        }

        /// <summary>
        /// Empty content counts as nothing to write and is logged at Debug level. A missing client,
        /// an empty path or a failed write are logged as errors. Nothing is returned, so callers
        /// cannot tell these cases apart.
        /// </summary>
        public static void WriteConfigFile(string targetAddress, IRcpClientWrapper8 rcpClient, string content, string filename, Func<string> getPath) {
            if (string.IsNullOrEmpty(content)) {
                m_log.WriteLog(LogLevel.Debug, $"{targetAddress} has no {filename} content defined. Skipping ...");
                return;
            }
            if (rcpClient == null) {
                m_log.WriteLog(LogLevel.Error, $"Cannot write {filename}. RCP connection not established");
                return;
            }
            string path = getPath();
            // An account path comes back null when the address is not of the form name@domain, and
            // that case ends here.
            if (string.IsNullOrEmpty(path)) {
                m_log.WriteLog(LogLevel.Error, $"Cannot write {filename}. Unable to compute file path for RCP call");
                return;
            }
            if (!rcpClient.WriteFileContent(path, content)) {
                m_log.WriteLog(LogLevel.Error, $"Failed to write to {path} file");
                return;
            }
            m_log.WriteLog(LogLevel.Debug, $"Successfuly written {content.Length}B to {filename} for {targetAddress}");
        }

        public static string SlashSource(string path) {
            return SlashPath(MigratorSettings.Instance.ZaltavexSourceOsType, path);
        }

        public static string SlashTarget(string path) {
            return SlashPath(MigratorSettings.Instance.ZaltavexServerOsType, path);
        }

        private static string GetAccountFileTargetPath(string accountName, string filename) {
            return SlashTarget(GetAccountFilePath(MigratorSettings.Instance.ZaltavexServerMailPath, accountName, filename));
        }

        private static string SlashPath(ZaltaVexServerOs osType, string path) {
            //slash or backslash account file path
            return (osType == ZaltaVexServerOs.Linux) ? path?.Replace('\\', '/') : path?.Replace('/', '\\');
        }

        private static string GetAccountFilePath(string mailPath, string address, string filename) {
            string[] parts = address.Split('@');
            if (parts.Length != 2) {
                return null;
            }
            return Path.Combine(mailPath, parts[1], parts[0], filename);
        }
    }
}
