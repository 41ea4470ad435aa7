/*
 * Appends timestamped lines to a text file in a given directory, creating the directory when
 * needed, and can rotate the file by day or by size. Every write is flushed and then checked
 * against the rotation rules. On rotation the current file is renamed with a numeric suffix, and a
 * fresh file is opened under the original name.
 */
using System;
using System.IO;
using System.Threading;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.Services
{
    public class FileLog : IDisposable
    {
        #region Methods
        private bool m_isDisposed;
        private string m_directory;
        private string m_fileName;
        private string m_fullPath;
        private StreamWriter m_logFile;
        private bool m_closed;
        private DateTime m_openedOn;
        private int m_rotated;

        public string TargetDirectory { get { return m_directory; } }

        /// <summary>
        /// Starts a new file when the day changes
        /// </summary>
        public bool Rotate { get; set; }

        /// <summary>
        /// Starts a new file when the file reaches this many bytes (0: never)
        /// </summary>
        public long RotateBySize { get; set; }

        public FileLog(string directory, string fileName)
        {
            m_directory = directory;
            // The name is stored before Initialize so that later rotations reopen the same file
            // name.
            Initialize(m_fileName = fileName);
        }


        public void WriteLog(string message)
        {
            m_logFile.WriteLine(string.Format("[{0}][#{1}] {2}",
                              LogNamesRepository.GetTimeStamp(),
                              Thread.CurrentThread.Name,
                              message));
            // Flushed before the size check so BaseStream.Length includes the line just written; a
            // file can therefore exceed RotateBySize by one line.
            m_logFile.Flush();
            if ((Rotate && DateTime.Today != m_openedOn) || (RotateBySize > 0 && m_logFile.BaseStream.Length >= RotateBySize))
            {
                m_logFile.Close();
                string rotatedPath;
                do
                {
                    // The suffix counter only grows within this instance and skips names already
                    // taken. For example, if app.log.1 is already on disk, the first rotation
                    // moves the file to app.log.2.
                    rotatedPath = string.Format("{0}.{1}", m_fullPath, ++m_rotated);
                } while (File.Exists(rotatedPath));
                File.Move(m_fullPath, rotatedPath);
                Initialize(m_fileName);
            }
        }

        public void WriteLog(string publisher, string counter, string message)
        {
            WriteLog(string.Format("[{0}] <{1}> {2}", counter, publisher, message));
        }

        public void Close()
        {
            // Closes only the first time; WriteLog must not be called afterwards, because the
            // writer is closed.
            if (!m_closed)
            {
                m_logFile.Close();
                m_closed = true;
            }
        }

        private void Initialize(string fileName)
        {
            Directory.CreateDirectory(m_directory);
            // File.AppendText keeps existing content, so a new instance continues an existing file
            // of the same name.
            m_logFile = File.AppendText(m_fullPath = Path.Combine(m_directory, fileName));
            m_openedOn = DateTime.Today;
        }
        #endregion


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    if (m_logFile != null)
                    {
                        m_logFile.Close();
                        m_logFile.Dispose();
                        m_logFile = null;
                    }
                }
                m_isDisposed = true;
            }
        }
    }
}
