using System;
using System.Threading;

using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Queue;

namespace Melretro.Pointbackup.Service.Management.Queues
{
    /// <summary>
    /// Abstract base class for processing queues.
    /// </summary>
    /// <typeparam name="T">Specifies the type of item to be processed by the queue.</typeparam>
    public abstract class QueueProcessor<T> : IDisposable where T : class
    {
        #region Fields

        private bool _Disposed;

        /// <summary>
        /// Internal queue for queue processor
        /// </summary>
        protected IProcessingQueue<T> _Queue;

        /// <summary>
        /// Handle to stop processing outstanding items.
        /// </summary>
        private readonly ManualResetEvent _StopHandle;

        /// <summary>
        /// Handle to process outstanding items.
        /// </summary>
        protected readonly ManualResetEvent _FlushHandle = new ManualResetEvent(false);

        /// <summary>
        /// Number of the Threads
        /// </summary>
        private int _NumberOfThreads;

        /// <summary>
        /// When the queue is paused, this is the time that it will start again.
        /// </summary>
        private DateTime _QueuePausedUntil = DateTime.MinValue;

        /// <summary>
        /// Used to synchronized access to _QueuePausedUntil.
        /// </summary>
        private readonly object _PauseLock = new object();

        /// <summary>
        /// Contained threads
        /// </summary>
        private Thread[] _ContainedThreads;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes an QueueProcessor.
        /// </summary>
        /// <param name="stopHandle">Signals when this queue should stop processing outstanding items and exit.</param>
        /// <param name="queue">The queue to be processed</param>
        public QueueProcessor(ManualResetEvent stopHandle, IProcessingQueue<T> queue = null)
        {
            // The stop handle is owned by the caller. The worker threads share it, and Dispose
            // does not close it.
            if (stopHandle == null)
            {
                throw new ArgumentNullException("stopHandle", SharedResources.Exception_NullObject);
            }

            _StopHandle = stopHandle;

            // Without an injected queue, a plain FIFO ProcessingQueue is used.
            _Queue = queue ?? new ProcessingQueue<T>();
        }

        #endregion

        #region Finalizer

        ~QueueProcessor()
        {
            // Runs with disposing false, so managed handles are left to their own finalizers.
            Dispose(false);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Indicates this queue is paused and not processing outstanding items.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                lock (_PauseLock)
                {
                    // Compared against local time, the same clock Pause uses.
                    return _QueuePausedUntil > DateTime.Now;
                }
            }
        }

        #endregion

        #region Protected properties

        /// <summary>
        /// Gets the shutdown event
        /// </summary>
        protected ManualResetEvent StopHandle
        {
            get { return _StopHandle; }
        } 

        #endregion

        #region Abstract methods

        /// <summary>
        /// The function that will do the actual processing on the queue
        /// </summary>
        /// <param name="item">The item to process.</param>
        protected abstract void ProcessItem(T item);

        #endregion

        #region Public methods

        /// <summary>
        /// Add an item to the queue to be processed later.
        /// </summary>
        /// <param name="item">The item to be processed later.</param>
        public virtual void Enqueue(T item)
        {
            // Null is the end-of-queue marker in the private Dequeue, so a null item would stop
            // the workers as if the queue were empty.
            if (item == null)
            {
                throw new ArgumentNullException("item", SharedResources.Exception_NullObject);
            }

            // Add the item to the queue
            _Queue.Enqueue(item);

            // Signal the queue that there are items available.
            _FlushHandle.Set();
        }

        /// <summary>
        /// Signal this queue that it has work to do.
        /// </summary>
        public void Flush()
        {
            _FlushHandle.Set();
        }

        /// <summary>
        /// Begin processing queued items under the specified thread name.
        /// </summary>
        /// <param name="numberOfThreads"></param>
        /// <param name="threadName"></param>
        public void Start(int numberOfThreads, string threadName)
        {
            // Allows 1 to 10 worker threads. Each is named threadName plus its index, e.g.
            // "Backup0" and "Backup1".
            if (numberOfThreads < 1 || numberOfThreads > 10)
            {
                throw new ArgumentOutOfRangeException("numberOfThreads", SharedResources.Exception_ThreadCount);
            }
            if (string.IsNullOrEmpty(threadName))
            {
                throw new ArgumentNullException("threadName", SharedResources.Exception_NullObject);
            }

            try
            {
                _NumberOfThreads = numberOfThreads;
                _ContainedThreads = new Thread[_NumberOfThreads];
                for (int i = 0; i < _ContainedThreads.Length; i++)
                {
                    // All threads share one queue and both handles, and each runs Monitor until
                    // the stop handle is set.
                    _ContainedThreads[i] = new Thread(Monitor);
                    _ContainedThreads[i].Name = threadName + i;
                    _ContainedThreads[i].Start();
                }
            }
            catch (Exception oException)
            {
                //Log an error for diagnostic purposes, but we're not going to rethrow
                //because if we're in the service we have no UI to throw back to
                Logger.Instance.Error(oException);
            }
            
        }

        /// <summary>
        /// Waits for this queue to terminate processing.
        /// </summary>
        /// <param name="shutDownWaitPeriod">Milliseconds to wait for the queue to finish before giving up.</param>
        /// <returns>True if all threads terminated upon wait; false otherwise.</returns>
        public bool Join(int shutDownWaitPeriod)
        {
            //Send my thread to sleep until the monitor thread finishes processing the queue and either gets
            //to the end naturally or is aborted
            try
            {
                // Each thread is joined on a pool thread that sets its own event, so the threads
                // are awaited together. With 3 threads and 5000 ms, the whole call waits about
                // 5000 ms, not 15000.
                AutoResetEvent[] handles = new AutoResetEvent[_NumberOfThreads];

                for (int i = 0; i < _ContainedThreads.Length; i++)
                {
                    int _Index = i;
                    AutoResetEvent _Handle = handles[_Index] = new AutoResetEvent(false);

                    ThreadPool.QueueUserWorkItem(o =>
                        {
                            if (_ContainedThreads[_Index].Join(shutDownWaitPeriod))
                            {
                                // Signal the event that this thread has finished.
                                _Handle.Set();
                            }
                        }
                    );
                }

                // True only if every thread ended within the period. Any exception, including
                // Start never having run, gives false.
                return WaitHandle.WaitAll(handles, shutDownWaitPeriod, false);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Aborts this queue, in case it failed to exit gracefully.
        /// </summary>
        public void Abort()
        {
            //To be called if we time out waiting for the queue to finish
            //it should only be used as a last resort
            try
            {
                for (int i = 0; i < _ContainedThreads.Length; i++)
                {
                    // Only live threads are aborted; threads that already exited are skipped.
                    if (_ContainedThreads[i].IsAlive)
                    {
                        _ContainedThreads[i].Abort();
                    }
                }
            }
            catch
            {
                //Can't really do anything up here if this fails - we'll shut down and let the thread take care of itself
            }
        }

        /// <summary>
        /// Pauses queue processing for a given duration.
        /// </summary>
        /// <param name="duration">Duration of queue pause.</param>
        public void Pause(TimeSpan duration)
        {
            lock (_PauseLock)
            {
                // A later call replaces the resume time rather than extending it. A zero or
                // negative duration ends the pause at once.
                _QueuePausedUntil = DateTime.Now.Add(duration);
            }
        }

        #endregion

        #region Private methods


        /// <summary>
        /// Processes the queue when we are waiting
        /// </summary>
        private void Monitor()
        {
            // WaitAny returns the lowest signalled index, so when stop and flush are both set, the
            // stop handle wins and the thread exits.
            while (0 != WaitHandle.WaitAny(new WaitHandle[] { _StopHandle, _FlushHandle }))
            {
                ProcessQueuedItems();
            }
        }

        /// <summary>
        /// Processes queued items until we receive a signal to exit or we run out of items
        /// </summary>
        private void ProcessQueuedItems()
        {
            T _Item;

            // The stop handle is polled with a zero timeout before every item, so stopping takes
            // effect between items, not during one.
            while (!_StopHandle.WaitOne(0, false) && (_Item = Dequeue()) != null)
            {
                try
                {
                    // The item is already off the queue here, so a paused thread holds it until
                    // the pause ends.
                    WaitForPause();
                    ProcessItem(_Item);
                }
                catch (Exception oException)
                {
                    // Logged and swallowed so that a single failing item does not end the worker
                    // thread.
                    Logger.Instance.Error(oException);
                }
            }
        }

        /// <summary>
        /// Thread-safe object dequeue
        /// </summary>
        /// <returns></returns>
        private T Dequeue()
        {
            T _Item = null;

            // The workers check and take under one lock, or two of them may both see the last item.
            lock (_Queue)
            {
                if (_Queue.Count > 0)
                {
                    _Item = _Queue.Dequeue();
                }
            }

            //If we didn't find any items, indicate we've exhausted the queue
            if (_Item == null)
            {
                // Clearing the flush signal makes Monitor block in WaitAny until Enqueue or Flush
                // sets it again. An item enqueued after the check above may have set it before
                // this reset, so the signal is given back when the queue holds one.
                _FlushHandle.Reset();
                if (_Queue.Count > 0)
                {
                    _FlushHandle.Set();
                }
            }

            return _Item;
        }

        /// <summary>
        /// Sleeps the queue processor until the queue is no longer paused.
        /// </summary>
        private void WaitForPause()
        {
            while (true)
            {
                //Check to see if we should wait until some time in the future before processing more items
                TimeSpan _PauseDuration;
                lock (_PauseLock)
                {
                    if (!IsPaused)
                    {
                        break;
                    }
                    // Remaining time is recomputed on each pass, e.g. a queue paused until
                    // 10:00:05 and checked at 10:00:02 sleeps 3 s, then rechecks in case Pause
                    // moved the time.
                    _PauseDuration = _QueuePausedUntil - DateTime.Now;
                    if (_PauseDuration.TotalMilliseconds <= 0)
                    {
                        break;
                    }
                }

                // Sleeps outside the lock so that Pause and IsPaused are not blocked for the
                // duration.
                Thread.Sleep(_PauseDuration);
            }
        }

        #endregion

        #region IDisposable Members

        public virtual void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {
                    // Only the handle created by this class is closed; the stop handle belongs to
                    // the caller.
                    _FlushHandle.Close();
                }
            }
            _Disposed = true;
        }

        public virtual void Dispose()
        {
            Dispose(true);
            // Disposal is already done, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
