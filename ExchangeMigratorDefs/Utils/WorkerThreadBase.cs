using System.Threading;

namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    /// <summary>
    /// general worker thread implementation
    /// </summary>
    public abstract class WorkerThreadBase
    {
        #region Fields
        /// <summary>
        /// Worker thread to invoke write of the data
        /// </summary>
        protected Thread m_workerThread;

        /// <summary>
        /// If it is tru, the thread will be stop
        /// </summary>
        protected bool m_abort;

        /// <summary>
        /// name of the thread
        /// </summary>
        protected string m_name;
        #endregion

        #region methods
        /// <summary>
        /// starts worker thread
        /// </summary>
        public void Start()
        {
            // Starting again while a thread exists does nothing; Stop clears the field so a later
            // Start makes a new thread.
            if (m_workerThread == null)
            {
                m_abort = false;
                m_workerThread = new Thread(DoWorkerThread);
                m_workerThread.Name = m_name;
                // A foreground thread keeps the process alive until DoWorkerThread returns.
                m_workerThread.IsBackground = false;
                m_workerThread.Start();
            }
        }

        /// <summary>
        /// stops service
        /// if new attempt is performed 
        /// </summary>
        public void Stop()
        {
            Stop(false, null);
        }

        /// <summary>
        /// stops service, if shutdonByForce is true thread is aborted
        /// if shutdownByForce is false it is checked whether milliseconds 
        /// is not null and so timeout to finish thread is set. Else we wait undefined time to finish interrupted thread.
        /// </summary>
        /// <param name="shutdownByForce"></param>
        /// <param name="milliseconds"></param>
        public void Stop(bool shutdownByForce, int? milliseconds)
        {
            if (m_workerThread != null)
            {
                if (!shutdownByForce)
                {
                    // Asks the worker to finish; DoWorkerThread has to check m_abort and return,
                    // or a Join without timeout waits for ever.
                    m_abort = true;
                    if (milliseconds != null)
                    {
                        // Waits up to the given milliseconds, then aborts the thread.
                        if (!m_workerThread.Join(milliseconds.Value))
                        {
                            m_workerThread.Abort();
                        }
                    }
                    else
                    {
                        m_workerThread.Join();
                    }
                }
                else
                {
                    m_workerThread.Abort();
                }
                // Cleared on every path, even when an aborted thread has not yet ended.
                m_workerThread = null;
            }
        }

        /// <summary>
        /// Contains worker thread of the service. Overrided by the worker implementation
        /// </summary>
        protected abstract void DoWorkerThread();
        #endregion
    }
}
