/*
 * Process-wide logger singleton that filters messages by level, adds optional thread id and level
 * prefixes, and writes them through a FileLog under a lock. Messages logged before the file exists
 * are dropped unless CreateMemoryLog and then Open were called; in that case they are buffered and
 * replayed when CreateLog creates the file. Helper objects tag each message with a publisher name
 * and a per-helper hex counter, and Registrator keeps every Helper so all of them can be closed
 * together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Zaltavex.ExchangeMigratorLib.Services;


namespace Zaltavex.ZaltavexUtils.Log
{
    public class Logger
    {
        private FileLog m_log;
        private int m_logEntryCounter = 0;
        /// <summary>
        /// WriteLog(LogLevel, string) discards any message whose level compares below this value.
        /// </summary>
        private LogLevel m_logLevel = LogLevel.DebugPriority;
        private readonly object m_locker = new object();
        private string m_fullPath;
        private List<string> m_memoryLog;
        private bool m_memoryLogOpened;
        /// <summary>
        /// Indexed by the level's integer value when LogPriority is on, so only values 0 to 6 have
        /// a name here.
        /// </summary>
        private static readonly string[] s_levelNames = { "TRACE", "DEBUG", "INFO", "NORMAL", "WARNING", "ERROR", "FATAL" };
        #region Instance creation
        private Logger()
        {
        }

        public static Logger Instance
        {
            get
            {
                return Nested.instance;
            }
        }
        #endregion

        protected object Locker { get { return m_locker; } }

        public void SetLogLevel(LogLevel level)
        {
            m_logLevel = level;
        }

        /// <summary>
        /// Nothing is written while false
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Starts a new file when the day changes
        /// </summary>
        public bool Rotate { get; set; }

        /// <summary>
        /// Starts a new file when the file reaches this many bytes (0: never)
        /// </summary>
        public long RotateBySize { get; set; }

        public bool LogThreadId { get; set; }

        public bool TrimMessage { get; set; }

        /// <summary>
        /// Writes the level name before each message
        /// </summary>
        public bool LogPriority { get; set; }

        /// <summary>
        /// Keeps the messages in memory until the file log is created; they are written into it then
        /// </summary>
        public void CreateMemoryLog()
        {
            lock (Locker)
            {
                m_memoryLog = new List<string>();
            }
        }

        public void Open()
        {
            lock (Locker)
            {
                // Buffering turns on only if CreateMemoryLog ran first; without it, Open leaves
                // buffering off.
                m_memoryLogOpened = m_memoryLog != null;
            }
        }


        public void CreateLog(string fullPath, string fileName)
        {
            lock (Locker)
            {
                // Rotate and RotateBySize are copied at this point; changing them later does not
                // affect this FileLog.
                m_log = new FileLog(m_fullPath = fullPath, fileName) { Rotate = Rotate, RotateBySize = RotateBySize };
                if (m_memoryLog != null)
                {
                    // Replayed lines get the current timestamp and the calling thread's name,
                    // because FileLog adds those at write time.
                    m_memoryLog.ForEach(m_log.WriteLog);
                    m_memoryLog = null;
                    m_memoryLogOpened = false;
                }
            }
        }

        public string GetCounter()
        {
            lock (Locker)
            {
                // The post-increment under the lock gives each caller a distinct value, formatted
                // as eight uppercase hex digits; for example, 26 becomes 0000001A.
                return string.Format("{0:X8}", m_logEntryCounter++);
            }
        }

        public void WriteLog(string publisher, string counter, string message)
        {
            WriteLog(LogLevel.NormalPriority, publisher, counter, message);
        }

        public void WriteLog(string message)
        {
            WriteLog(LogLevel.NormalPriority, message);
        }

        public void WriteLog(LogLevel level, string publisher, string counter, string message)
        {
            // With TrimMessage on, a null message stays null and formats as empty text.
            WriteLog(level, string.Format("[{0}] <{1}> {2}", counter, publisher, TrimMessage ? message?.Trim() : message));
        }


        public void WriteByteLog(string fileName, byte[] data)
        {
            // Does nothing until CreateLog has set the directory. After that, the bytes go to a
            // file of this name in that directory, replacing any existing file; Enabled and the
            // level filter are not applied.
            if (m_fullPath == null)
            {
                return;
            }
            using (Stream stream = File.Create(Path.Combine(m_fullPath, fileName)))
            {
                if (stream != null)
                {
                    stream.Write(data, 0, data.Length);
                    stream.Close();
                }
            }
        }

        public void WriteLog(LogLevel level, string message)
        {
            if (Enabled && level >= m_logLevel)
            {
                if (LogThreadId)
                {
                    message = string.Format("({0}) {1}", Thread.CurrentThread.ManagedThreadId, message);
                }
                if (LogPriority)
                {
                    // Prefixes are added in this order, so with both options on and a level whose
                    // integer value is 2, a message reads INFO (12) [0000001A] <Sync> text.
                    message = string.Format("{0} {1}", s_levelNames[(int)level], message);
                }
                lock (Locker)
                {
                    if (m_log != null)
                    {
                        m_log.WriteLog(message);
                    }
                    else if (m_memoryLogOpened)
                    {
                        // Reached only between Open and CreateLog; with neither a file nor an open
                        // buffer, the message is lost.
                        m_memoryLog.Add(message);
                    }
                }
            }
        }

        public void Close()
        {
            lock (Locker)
            {
                // After Close, a new CreateLog starts logging again, but buffering must be set up
                // again with CreateMemoryLog and Open.
                m_log?.Close();
                m_log = null;
                m_memoryLog = null;
                m_memoryLogOpened = false;
            }
        }

        public class Helper
        {
            private string m_publisher;
            private string m_counter;

            public Helper(string publisher)
            {
                m_publisher = publisher;
                m_counter = Instance.GetCounter();
                // Registrator keeps every Helper for the rest of the process.
                Registrator.Instance.Register(this);
            }

            public void WriteLog(LogLevel level, string message)
            {
                Instance.WriteLog(level, m_publisher, m_counter, message);
            }

            /// <summary>
            /// Calls are removed, along with evaluation of their arguments, wherever the caller is
            /// compiled without DEBUG.
            /// </summary>
            [Conditional("DEBUG")]
            public void WriteDebugLog(string message)
            {
                Instance.WriteLog(LogLevel.DebugPriority, m_publisher, m_counter, message);
            }

            public void WriteByteLog(string message, byte[] data)
            {
                // A new GUID name per call keeps byte files from overwriting each other, and the
                // text log records that name.
                string name = Guid.NewGuid().ToString();
                WriteLog(LogLevel.HighPriority, string.Format("{0}, saved to {1}", message, name));
                Instance.WriteByteLog(name, data);
            }

            public void Close()
            {
                // Closes the shared logger, not only this helper's output.
                Instance.Close();
            }
        }

        public class Registrator
        {
            static Registrator()
            {
            }

            private static readonly Registrator instance = new Registrator();
            private List<Helper> m_openedLogs = new List<Helper>();
            private Registrator()
            { }

            public static Registrator Instance
            {
                get { return instance; }
            }

            public void Register(Helper helper)
            {
                m_openedLogs.Add(helper);
            }

            /// <summary>
            /// Each helper closes the same shared logger; repeated Close calls are harmless because
            /// m_log is null after the first one.
            /// </summary>
            public void Close()
            {
                foreach (Helper helper in m_openedLogs)
                {
                    helper.Close();
                }
            }
        }

        /// <summary>
        /// The static constructor keeps the instance from being created before Instance is first
        /// read.
        /// </summary>
        class Nested
        {
            static Nested()
            {
            }

            internal static readonly Logger instance = new Logger();
        }
    }
}
