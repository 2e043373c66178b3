using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Melretro.Pointbackup.Shared.Queue;

namespace Melretro.Pointbackup.Service.Management.Queues
{
    /// <summary>
    /// Base class for queues.
    /// </summary>
    /// <typeparam name="T">The type of object to process.</typeparam>
    [Serializable]
    public class ProcessingQueue<T> : MarshalByRefObject,
                                      IProcessingQueue<T>
    {
        #region Fields

        /// <summary>
        /// Holds items in FIFO order. Because the class derives from MarshalByRefObject, callers in
        /// another AppDomain reach this object by reference.
        /// </summary>
        private Queue<T> _Queue = new Queue<T>();

        #endregion

        #region Properties

        public int Count
        {
            get
            {
                Queue<T> _Lock = _Queue;
                Monitor.Enter(_Lock);
                try
                {
                    return _Queue.Count;
                }
                finally
                {
                    Monitor.Exit(_Lock);
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Remove an item from the queue, if it matches the given expression
        /// </summary>
        /// <param name="equalsLambda">Comparison expression</param>
        /// <returns>Whether a match was found and removed</returns>
        public bool Remove(Func<T, bool> equalsLambda)
        {
            // Always throws, whatever the lambda is.
            throw new NotSupportedException("This Queue does not support remove items.");
        }

        /// <summary>
        /// Add an item to the queue to be processed.
        /// </summary>
        /// <param name="item">Item to queue for processing.</param>
        public void Enqueue(T item)
        {
            Queue<T> _Lock = _Queue;
            Monitor.Enter(_Lock);
            try
            {
                _Queue.Enqueue(item);
            }
            finally
            {
                Monitor.Exit(_Lock);
            }
        }

        /// <summary>
        /// Add an item to the front of the queue to be processed.
        /// </summary>
        /// <param name="item"></param>
        public void EnqueueToFront(T item)
        {
            Queue<T> _Lock = _Queue;
            Monitor.Enter(_Lock);
            try
            {
                // Rebuilds the queue in place with the item first, e.g. [a, b] plus x gives
                // [x, a, b], so every caller keeps locking the same object. The cost grows with
                // the queue length.
                T[] _Items = this._Queue.ToArray();
                this._Queue.Clear();
                this._Queue.Enqueue(item);
                foreach (T _Item in _Items)
                {
                    this._Queue.Enqueue(_Item);
                }
            }
            finally
            {
                Monitor.Exit(_Lock);
            }
        }

        /// <summary>
        /// Get the next item to be processed.
        /// </summary>
        /// <returns>The next item to be processed.</returns>
        public T Dequeue()
        {
            Queue<T> _Lock = _Queue;
            Monitor.Enter(_Lock);
            try
            {
                // Queue<T>.Dequeue throws InvalidOperationException when the queue is empty, so
                // callers must check Count or handle the exception.
                return _Queue.Dequeue();
            }
            finally
            {
                Monitor.Exit(_Lock);
            }
        }

        /// <summary>
        /// Enqueue and immediately dequeue the specified item
        /// </summary>
        /// <param name="item">specified item</param>
        public void TestEnqueueDequeue(T item)
        {
            Queue<T> _Lock = _Queue;
            Monitor.Enter(_Lock);
            try
            {
                
                    // Count takes the same monitor again, which works because Monitor is reentrant
                    // on the owning thread. The queue is only touched when it is empty, and it
                    // ends empty.
                    if (Count == 0)
                    {
                        _Queue.Enqueue(item);
                        _Queue.Dequeue();
                    }
                
            }
            finally
            {
                Monitor.Exit(_Lock);
            }
        }

        #endregion
    }
}
