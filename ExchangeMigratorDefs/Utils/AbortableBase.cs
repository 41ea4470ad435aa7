namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    #region namespaces

    using System.Threading;

    #endregion

    /// <summary>
    /// The abstract implemenetation of the abortable class.
    /// </summary>
    public abstract class AbortableBase
    {
        /// <summary>
        /// Maximum time to wait in one attempt for the worker thread to finish.
        /// </summary>
        private int c_maxWaitTime = 300000;

        #region Fields
        /// <summary>
        /// Worker thread for the service
        /// </summary>
        private Thread m_workerThread;

        /// <summary>
        /// The service name
        /// </summary>
        private string m_name;


        /// <summary>
        /// Amount of attempts by which we check if we finished the thread.
        /// </summary>
        private int m_attemptsTillAbort;

        /// <summary>
        /// True if the worker thread should process any stop request.
        /// </summary>
        protected bool m_abort;
        #endregion

        #region Properties
        /// <summary>
        /// True from Start until the end of Stop, whether or not the thread is still running.
        /// </summary>
        public bool IsStarted
        {
            get { return m_workerThread != null; }
        }
        #endregion
        
        #region methods

        /// <summary>
        /// Initializes the service
        /// </summary>
        /// <param name="name"></param>
        /// <param name="attemptsTillAbort"></param>
        public AbortableBase(string name, int attemptsTillAbort)
        {
            m_name = name;
            m_attemptsTillAbort = attemptsTillAbort;
        }

        /// <summary>
        /// starts service without init object
        /// </summary>
        public virtual void Start()
        {
            Start(null);
        }

        /// <summary>
        /// Starts the service
        /// </summary>
        public virtual void Start(object initObject)
        {
            // Cleared so that a service started again is not stopped straight away by the previous
            // request.
            m_abort = false;
            // Each Start creates a new thread and replaces the stored reference.
            m_workerThread = new Thread(WorkerThread) {Name = m_name};
            m_workerThread.Start(initObject);
        }

        /// <summary>
        /// Stops the service by setting the m_abort flag and waiting for c_maxWaitTime in each attempt.
        /// </summary>
        public virtual void Stop()
        {
            // Requires a prior Start, since the thread field is null otherwise. The flag is only a
            // request; the worker has to check it.
            m_abort = true;
            int numberOfAttempt = 0;
            // Join returns early once the thread ends. The longest wait is attempts × 300000 ms,
            // so 3 attempts is 15 minutes.
            while (m_workerThread.IsAlive && numberOfAttempt < m_attemptsTillAbort)
            {
                m_workerThread.Join(c_maxWaitTime);
                numberOfAttempt++;
            }
            if (m_workerThread.IsAlive && numberOfAttempt == m_attemptsTillAbort)
            {
                m_workerThread.Abort();
            }
            // Cleared so that IsStarted turns false and Start can run again.
            m_workerThread = null;
        }

        /// <summary>
        /// When the service is run, it is called.
        /// This should be overrided in child class.
        /// </summary>
        /// <param name="initObject">Init object.</param>
        protected abstract void WorkerThread(object initObject);
        #endregion
    }
}
