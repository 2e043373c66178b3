using System;

namespace Melretro.Pointbackup.Shared.Queue
{
    /// <summary>
    /// A FIFO queue of work items shared between the producers and the worker threads of a
    /// QueueProcessor.
    /// </summary>
    public interface IProcessingQueue<T>
    {
        int Count { get; }

        bool Remove(Func<T, bool> equalsLambda);

        void Enqueue(T item);

        void EnqueueToFront(T item);

        T Dequeue();

        void TestEnqueueDequeue(T item);
    }
}
