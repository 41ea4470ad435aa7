using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    /// <summary>
    /// An operation (test, search, journal access) run synchronously or on the thread pool; its errors are collected in m_errors.
    /// </summary>
    public abstract class AsyncOperationBase
    {
        /// <summary>
        /// Errors hands out this list itself, so callers see entries added later and can add to it.
        /// </summary>
        protected List<string> m_errors = new List<string>();

        protected abstract void DoOperation();

        public List<string> Errors
        {
            get { return m_errors; }
        }

        public bool Succeeded
        {
            // Also true before the operation has run, since nothing has been added yet.
            get { return m_errors.Count == 0; }
        }

        /// <summary>
        /// Runs the operation on the calling thread; an exception becomes an error.
        /// </summary>
        public void SyncOperation()
        {
            try
            {
                DoOperation();
            }
            catch (Exception ex)
            {
                m_errors.Add(ex.Message);
            }
        }

        /// <summary>
        /// Runs the operation on the thread pool.
        /// </summary>
        public Task StartOperation()
        {
            // The task never faults from DoOperation: SyncOperation turns its exception into an
            // entry in Errors, so check Succeeded after awaiting.
            return Task.Run(new Action(SyncOperation));
        }
    }
}
