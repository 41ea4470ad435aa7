/*
 * Collects EWS request and response traces per operation and writes them to files. ExTraceListener
 * is a singleton trace listener: StartTrace registers a TraceBatch, every Trace call is numbered
 * from one shared counter and offered to all registered batches, and each batch keeps only traces
 * raised on the thread that created it. SaveTrace or DiscardTrace unregisters the batch; SaveTrace
 * then writes one file per kept trace when tracing is enabled and a path is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Microsoft.Exchange.WebServices.Data;

using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    public class TraceItem
    {
        public TraceItem(int number, string traceType, string traceMessage)
        {
            Number = number;
            TraceType = traceType;
            TraceMessage = traceMessage;
        }

        public int Number { get; private set; }
        public string TraceType { get; private set; }
        public string TraceMessage { get; private set; }
    }

    public class TraceBatch
    {
        public string Name { get; private set; }
        private List<TraceItem> traces = new List<TraceItem>();
        /// <summary>
        /// The thread that created the batch; it filters traces so concurrent operations on other
        /// threads don't mix into this batch.
        /// </summary>
        private readonly int tid;

        public TraceBatch(string name)
        {
            this.tid = Thread.CurrentThread.ManagedThreadId;
            this.Name = name;
        }

        /// <summary>
        /// Traces raised on any other thread are silently dropped.
        /// </summary>
        public void Add(TraceItem trace)
        {
            if (this.tid == Thread.CurrentThread.ManagedThreadId)
            {
                traces.Add(trace);
            }
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<TraceItem> Traces
        {
            get
            {
                return traces;
            }
        }
    }

    public class ExTraceListener : ITraceListener
    {
        private static readonly ExTraceListener instance;
        private static Logger.Helper m_log = new Logger.Helper("ExchangeTraceListener");
        private static string tracePath = null;
        /// <summary>
        /// Shared by all batches and incremented atomically, so the numbers in one batch can have
        /// gaps where other threads' traces were counted.
        /// </summary>
        private static int count = 0;

        public static bool EnableTrace { get; set; } = false;


        /// <summary>
        /// Has an effect only if EnableTrace is already true when called; setting EnableTrace
        /// afterwards leaves tracePath null, and SaveTrace then writes nothing.
        /// </summary>
        public static void SetTracePath(string path)
        {
            if (EnableTrace)
            {
                tracePath = Path.Combine(path, "trace");
            }
        }

        static ExTraceListener()
        {
            instance = new ExTraceListener();
        }

        private object traceLock = new object();

        private HashSet<TraceBatch> traces = new HashSet<TraceBatch>();

        private ExTraceListener()
        {
        }

        public static ExTraceListener Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Does nothing while EnableTrace is false. Otherwise the same TraceItem instance is shared
        /// by every active batch, and each batch decides by thread whether to keep it.
        /// </summary>
        public void Trace(string traceType, string traceMessage)
        {
            if (EnableTrace)
            {
                TraceItem trace = new TraceItem(Interlocked.Increment(ref count), traceType, traceMessage);
                lock (this.traceLock)
                {
                    foreach (TraceBatch batch in this.traces)
                    {
                        batch.Add(trace);
                    }
                }
            }
        }

        /// <summary>
        /// The batch must later be passed to SaveTrace or DiscardTrace; until then it stays in the
        /// set and keeps receiving traces.
        /// </summary>
        public TraceBatch StartTrace(string prefix)
        {
            TraceBatch tb = new TraceBatch(prefix);
            lock (this.traceLock)
            {
                this.traces.Add(tb);
            }

            return tb;
        }

        public void DiscardTrace(TraceBatch tb)
        {
            lock (this.traceLock)
            {
                this.traces.Remove(tb);
            }
        }

        /// <summary>
        /// The batch is unregistered first, so no further Trace call can add to its list while the
        /// list is read below without holding the lock.
        /// </summary>
        public void SaveTrace(TraceBatch tb)
        {
            lock (this.traceLock)
            {
                this.traces.Remove(tb);
            }

            if (EnableTrace && tracePath != null)
            {
                try
                {
                    if (!Directory.Exists(tracePath))
                    {
                        Directory.CreateDirectory(tracePath);
                    }

                    m_log.WriteLog(LogLevel.Always, string.Format("Saving trace with {0} requests/responses", tb.Traces.Count));

                    foreach (TraceItem trace in tb.Traces)
                    {
                        // For example, batch "Sync" with trace 7 of type "EwsRequest" gives
                        // Sync-0007-EwsRequest.txt.
                        string fileName = Path.Combine(tracePath, string.Format("{0}-{1:D4}-{2}.txt", tb.Name, trace.Number, trace.TraceType));


                        // An existing file is kept, not overwritten; a write error is logged and
                        // the remaining traces are still saved.
                        if (!File.Exists(fileName))
                        {
                            try
                            {
                                File.WriteAllText(fileName, trace.TraceMessage);
                            }
                            catch (Exception ex)
                            {
                                m_log.WriteLog(LogLevel.Error, "Failed to save trace with error: " + ex.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_log.WriteLog(LogLevel.Error, "Trace saving failed because trace directory cannot be created with error: " + ex.ToString());
                }
            }
        }
    }
}
