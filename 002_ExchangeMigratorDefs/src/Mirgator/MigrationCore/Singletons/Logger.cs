using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Zaltavex.ExchangeMigratorDefs.Log;
using Zaltavex.ExchangeMigratorLib.Enums;
using Zaltavex.ExchangeMigratorLib.Services;


namespace Zaltavex.ExchangeMigratorLib.MigrationCore.Singletons
{
    public class Logger
    {
        private FileLog m_log;
        private int m_logEntryCounter = 0;
        private LogLevel m_logLevel = LogLevel.DebugPriority;
        private readonly object m_locker = new object();
        private string m_fullPath;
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


        public void CreateLog(string fullPath, string fileName)
        {
            lock (Locker)
            {
                m_log = new FileLog(m_fullPath = fullPath, fileName);
            }
        }

        public string GetCounter()
        {
            lock (Locker)
            {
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
            if (level >= m_logLevel)
            {
                lock (Locker)
                {
                    if (m_log != null)
                    {
                        m_log.WriteLog(publisher, counter, message);
                    }
                }
            }
        }


        public void WriteByteLog(string fileName, byte[] array)
        {
            string path = string.Format(@"{0}\{1}", m_fullPath, fileName);

            using (Stream stream = File.Create(path))
            {
                if (stream != null)
                {
                    stream.Write(array, 0, array.Length);
                    stream.Close();
                }
            }
        }

        public void WriteLog(LogLevel level, string message)
        {
            if (level >= m_logLevel)
            {
                lock (Locker)
                {
                    if (m_log != null)
                    {
                        m_log.WriteLog(message);
                    }
                }
            }
        }

        public void Close()
        {
            m_log.Close();
        }

        public class Helper
        {
            private string m_publisher;
            private string m_counter;

            public Helper(string publisher)
            {
                m_publisher = publisher;
                m_counter = Instance.GetCounter();
                Registrator.Instance.Register(this);
            }

            public void WriteLog(LogLevel level, string message)
            {
                Instance.WriteLog(level, m_publisher, m_counter, message);
            }

            [Conditional("DEBUG")]
            public void WriteDebugLog(string message)
            {
                Instance.WriteLog(LogLevel.DebugPriority, m_publisher, m_counter, message);
            }

            public void WriteByteLog(string message, byte[] array)
            {
                string name = Guid.NewGuid().ToString();
                WriteLog(LogLevel.HighPriority, string.Format("{0}, saved to {1}", message, name));
                Instance.WriteByteLog(name, array);
            }

            public void Close()
            {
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

            public void Close()
            {
                foreach (Helper helper in m_openedLogs)
                {
                    helper.Close();
                }
            }
        }

        class Nested
        {
            static Nested()
            {
            }

            internal static readonly Logger instance = new Logger();
        }
    }
}
