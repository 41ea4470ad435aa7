/*
 * Provides one shared AppCore, created on first use of Instance, that gathers application-wide
 * steps. These are start-up (image helper and English translations), shutdown (closing the
 * journal), and setup of the shared Logger. It also checks the RCP client wrapper and can
 * re-register it. CheckRcpWrapper creates the COM object registered under the wrapper's CLSID and
 * compares the file path it reports with the DLL beside the executable. UpdateRcpWrapper runs
 * Config.exe elevated. The class does not enforce any call order; callers choose which steps to
 * run and when.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Zaltavex.ExchangeMigratorConsole.Localization;
using Zaltavex.ExchangeMigratorConsole.Tools;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ZaltavexUtils.Log;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;

namespace Zaltavex.ExchangeMigratorConsole.Core.ApplicationInternals
{
    public class AppCore
    {
        /// <summary>
        /// Computed once, when the type is initialised, from the Logs folder under the startup path
        /// through LogNamesRepository; it can be replaced before OpenFileLog is called.
        /// </summary>
        public static string LogsDir { get; set; } = LogNamesRepository.GetDirectoryName(System.IO.Path.Combine(Application.StartupPath, @"Logs"), false);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName(
        [MarshalAs(UnmanagedType.LPTStr)] string path,
        [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath,
        int shortPathLength);

        /// <summary>
        /// Used both as the StringBuilder capacity and as the buffer length passed to
        /// GetShortPathName, so the two always agree.
        /// </summary>
        private const int MAX_PATH = 255;

        private AppCore()
        {

        }
        Zaltavex.ZaltavexUtils.Log.Logger.Helper m_log = new Zaltavex.ZaltavexUtils.Log.Logger.Helper("Application");
        /// <summary>
        /// Reading Instance is what triggers Nested's type initialisation, so the single AppCore is
        /// built at that first read and never again.
        /// </summary>
        public static AppCore Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        public void StartApplication()
        {
            Zaltavex.ExchangeMigratorConsole.Tools.ImageHelper.Instance.Initialize();
            // The translation table is read from an embedded resource stream rather than from a
            // file on disk.
            Zaltavex.ExchangeMigratorConsole.Localization.TextTranslator.Instance.Initialize(Zaltavex.ExchangeMigratorConsole.Tools.Utils.GetStream(@"Zaltavex.ExchangeMigratorConsole.Resources.English.xml"));
        }

        public void StopApplication()
        {
            Zaltavex.ExchangeMigratorJournal.Core.JournalOperator.Instance.Close();
        }

        #region Log

        public void ConfigureLogs()
        {
            // Trace is the lowest level set here, so every message written through the Logger is
            // kept.
            Zaltavex.ZaltavexUtils.Log.Logger.Instance.SetLogLevel(Zaltavex.ZaltavexUtils.Log.LogLevel.Trace);
            Zaltavex.ZaltavexUtils.Log.Logger.Instance.Enabled = true;
            Zaltavex.ZaltavexUtils.Log.Logger.Instance.Rotate = false;
            // 104857600 bytes is 100 × 1024 × 1024, that is 100 MiB; Rotate is set to false on the
            // line before.
            Zaltavex.ZaltavexUtils.Log.Logger.Instance.RotateBySize = (104857600);

            Zaltavex.ZaltavexUtils.Log.Logger.Instance.LogThreadId = false;
            Zaltavex.ZaltavexUtils.Log.Logger.Instance.TrimMessage = false;
            Zaltavex.ZaltavexUtils.Log.Logger.Instance.LogPriority = true;
        }
        #endregion

        /// <summary>
        /// Returns true only if the COM object registered under the CLSID reports the DLL that sits
        /// next to the running executable. Any exception, for example a class that is not
        /// registered, is logged at Trace level and gives false.
        /// </summary>
        public bool CheckRcpWrapper()
        {
            try
            {
                string pathLong = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "RcpClientWrapper8Lib.dll");
                StringBuilder sb = new StringBuilder(MAX_PATH);
                GetShortPathName(pathLong, sb, MAX_PATH); //napr. C:\Program Files\ZaltaVex\ExchangeMigrator\RCPCLI~5.DLL
                string pathShort = sb.ToString();
                string path = string.Empty;
                RcpClientWrapperImport.RcpClientWrapper8 clientWrapper = (RcpClientWrapperImport.RcpClientWrapper8)Activator.CreateInstance(
                            Marshal.GetTypeFromCLSID(RcpClientWrapperLib.CLSID));
                clientWrapper.SetLogCallback(new RcpLogCallback("RCP Test"));
                clientWrapper.GetMyName(ref path);
                m_log.WriteLog(LogLevel.Trace, "Expected long RCP lib path: " + pathLong + ", expected short RCP lib path: " + pathShort + ", path from RCP lib: " + path);
                // The reported path may come back in either long or 8.3 form, so both are
                // accepted. string.Equals is ordinal and case-sensitive, so a path that differs
                // only in letter case counts as a mismatch.
                return pathLong.Equals(path) || pathShort.Equals(path);
            }
            catch (Exception ex)
            {
                m_log.WriteLog(LogLevel.Trace, "Failed to open RCP Wrapper. Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The runas verb asks Windows for elevation, and it only applies because UseShellExecute
        /// is true. If the user declines the prompt, Start throws; the catch reports this and the
        /// method returns.
        /// </summary>
        public void UpdateRcpWrapper()
        {
            string appDir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            using Process myProcess = new Process();
            myProcess.StartInfo.FileName = System.IO.Path.Combine(appDir, "Config.exe");
            myProcess.StartInfo.Verb = "runas";
            myProcess.StartInfo.UseShellExecute = true;
            myProcess.StartInfo.CreateNoWindow = true;
            try
            {
                if (!myProcess.Start())
                {
                    MessageBox.Show("Failed to start registration process", "RCP Client Wrapper registration", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to start registration process. Error: " + ex.Message, "RCP Client Wrapper registration", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Blocks the calling thread until Config.exe ends, so ExitCode can be read safely
            // afterwards; any non-zero code is shown as a failure.
            myProcess.WaitForExit();
            if (myProcess.ExitCode != 0)
            {
                //error
                MessageBox.Show("Registration process failed", "RCP Client Wrapper registration", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }
        public void OpenMemoryLog()
        {
            // The memory log is created first and only then opened.
            Zaltavex.ZaltavexUtils.Log.Logger.Instance.CreateMemoryLog();
            Zaltavex.ZaltavexUtils.Log.Logger.Instance.Open();
        }

        public void OpenFileLog()
        {
            Zaltavex.ZaltavexUtils.Log.Logger.Instance.CreateLog(LogsDir, "all.txt");
        }

        public void CloseLogs()
        {
            Zaltavex.ZaltavexUtils.Log.Logger.Instance.Close();
        }

        public void DoLog(string message)
        {
            if (m_log != null)
            {
                m_log.WriteLog(LogLevel.Debug, message);
            }
        }

        private class Nested
        {
            /// <summary>
            /// An empty static constructor stops the runtime from initialising the instance field
            /// early, so the instance is created only when Nested is first touched.
            /// </summary>
            static Nested()
            {
            }

            internal static readonly AppCore instance = new AppCore();
        }
    }
}
