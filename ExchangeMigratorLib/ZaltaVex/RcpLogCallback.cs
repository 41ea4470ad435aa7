/*
 * Passes log messages from the RCP client wrapper to the application's logger, under a source name
 * built from the publisher name.
 */
using static Zaltavex.ZaltavexUtils.Log.Logger;
using RcpClientWrapperImport;
using System;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex {
    public class RcpLogCallback : ILogCallback {
        private Helper m_log;

        public RcpLogCallback(string publisherName) {
            m_log = new Helper($"RcpClientWrapper-{publisherName}");
        }

        public void WriteLog(LogLevel level, String msg) {
            m_log?.WriteLog(ConvertLogLevel(level), msg);
        }

        /// <summary>
        /// Maps wrapper priorities onto application levels; for example LowPriority becomes Info.
        /// Any value without its own case falls back to Warn.
        /// </summary>
        private ZaltavexUtils.Log.LogLevel ConvertLogLevel(LogLevel level) {
            switch(level) {
            case LogLevel.DebugPriority:
                return ZaltavexUtils.Log.LogLevel.Debug;
            case LogLevel.ErrorPriority:
                return ZaltavexUtils.Log.LogLevel.Error;
            case LogLevel.LowPriority:
                return ZaltavexUtils.Log.LogLevel.Info;
            case LogLevel.NormalPriority:
                return ZaltavexUtils.Log.LogLevel.Normal;
            default:
                return ZaltavexUtils.Log.LogLevel.Warn;
            }
        }
    }
}
