/*
 * Exercises a multi-threaded queue processor through a recording subclass: items go in through the
 * processor's Enqueue or straight onto its queue, worker threads from Start call ProcessItem, and
 * the recorder keeps each processed item and the names of the threads that did the work. Each test
 * instance builds one stop event, one queue and one processor that share them. Dispose sets the
 * stop event, waits up to two seconds for the workers and disposes the processor. Tests wait with
 * WaitUntil polling rather than fixed sleeps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Melretro.Pointbackup.Service.Management.Queues;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Queue;
using Xunit;

namespace Pointbackup.Tests
{
    /// <summary>
    /// QueueProcessor with its ProcessingQueue, fed from the test thread.
    /// </summary>
    public class QueueTests : IDisposable
    {
        /// <summary>
        /// An item equal to "fail" throws before anything is recorded, so it never reaches Items
        /// and never marks its thread in Threads.
        /// </summary>
        private sealed class Recorder : QueueProcessor<string>
        {
            public readonly ConcurrentQueue<string> Items = new ConcurrentQueue<string>();
            public readonly ConcurrentDictionary<string, bool> Threads = new ConcurrentDictionary<string, bool>();
            /// <summary>
            /// Read again for each item, so setting it before Start makes every worker hold each
            /// item that long.
            /// </summary>
            public int DelayMs;

            public Recorder(ManualResetEvent stop, ProcessingQueue<string> queue = null) : base(stop, queue) { }

            protected override void ProcessItem(string item)
            {
                if (item == "fail") throw new InvalidOperationException("item failed");
                // The thread name is recorded before the sleep, so a test can see that a worker
                // holds an item while it is still sleeping.
                Threads[Thread.CurrentThread.Name] = true;
                Thread.Sleep(DelayMs);
                Items.Enqueue(item);
            }
        }

        /// <summary>
        /// Runs OnEmpty once, the first time a worker finds the queue empty, between its check
        /// and its reset of the flush signal.
        /// </summary>
        private sealed class LateQueue : ProcessingQueue<string>, IProcessingQueue<string>
        {
            public Action OnEmpty;

            /// <summary>
            /// The class lists IProcessingQueue&lt;string&gt; again, so calls through that
            /// interface map to this hiding Count, while calls typed as
            /// ProcessingQueue&lt;string&gt; still reach the base property.
            /// </summary>
            public new int Count
            {
                get
                {
                    int count = base.Count;
                    // Interlocked.Exchange takes the callback and clears it in one step, so only
                    // one empty read runs it even if several threads read Count at once; reads
                    // that find items leave it in place.
                    Action onEmpty = count == 0 ? Interlocked.Exchange(ref OnEmpty, null) : null;
                    if (onEmpty != null) onEmpty();
                    // The count taken before the callback is returned, so the caller still sees 0
                    // although the callback may just have added an item.
                    return count;
                }
            }
        }

        private readonly ManualResetEvent _Stop = new ManualResetEvent(false);
        private readonly ProcessingQueue<string> _Queue = new ProcessingQueue<string>();
        private readonly Recorder _Processor;

        public QueueTests()
        {
            _Processor = new Recorder(_Stop, _Queue);
        }

        public void Dispose()
        {
            // The stop event is set before Join so workers can leave their loops; Join's result is
            // not checked here.
            _Stop.Set();
            _Processor.Join(2000);
            _Processor.Dispose();
        }

        /// <summary>
        /// Polls every 5 ms and fails with "timed out" once 10 seconds pass without the condition
        /// holding.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void WorkersProcessEveryItemOnSeveralThreadsAndJoinAfterStop()
        {
            // 20 ms per item keeps each worker busy long enough for others to take items, which
            // the later thread count check needs.
            _Processor.DelayMs = 20;
            _Processor.Start(4, "Worker");
            string[] items = Enumerable.Range(0, 40).Select(i => "item" + i).ToArray();
            foreach (string item in items.Take(20)) _Processor.Enqueue(item);
            _Processor.Enqueue("fail");            // logged, the worker goes on
            foreach (string item in items.Skip(20)) _Processor.Enqueue(item);

            // Waits for 40 items, not 41, because "fail" throws before it is recorded.
            WaitUntil(() => _Processor.Items.Count == items.Length);
            // Both sides are sorted because workers finish in no fixed order.
            Assert.Equal(items.OrderBy(i => i), _Processor.Items.OrderBy(i => i));
            Assert.True(_Processor.Threads.Count > 1);
            Assert.All(_Processor.Threads.Keys, name => Assert.StartsWith("Worker", name));

            _Stop.Set();
            Assert.True(_Processor.Join(2000));
        }

        [Fact]
        public void WorkersDrainingTheQueueTogetherNeverTakeTheSameLastItem()
        {
            var failures = new ConcurrentQueue<object>();
            // An exception escaping a worker thread raises AppDomain.UnhandledException, so the
            // handler collects it; the finally removes the handler again.
            UnhandledExceptionEventHandler record = (sender, e) => failures.Enqueue(e.ExceptionObject);
            AppDomain.CurrentDomain.UnhandledException += record;
            try
            {
                _Processor.Start(10, "Racer");
                // Each round adds one item and waits until it is processed, so ten idle workers
                // wake for a single last item 200 times over.
                for (int round = 0; round < 200; round++)
                {
                    _Processor.Enqueue("item" + round);
                    WaitUntil(() => _Processor.Items.Count == round + 1);
                }
            }
            finally
            {
                AppDomain.CurrentDomain.UnhandledException -= record;
            }
            Assert.Empty(failures);
        }

        [Fact]
        public void ItemEnqueuedAsAWorkerFindsTheQueueEmptyIsStillProcessed()
        {
            var queue = new LateQueue();
            var processor = new Recorder(_Stop, queue);
            // The late item goes through processor.Enqueue, the same route a caller uses, and the
            // test expects it after "first", each exactly once.
            queue.OnEmpty = () => processor.Enqueue("late");
            processor.Start(1, "Late");
            processor.Enqueue("first");

            WaitUntil(() => processor.Items.Count == 2);
            Assert.Equal(new[] { "first", "late" }, processor.Items);
        }

        [Fact]
        public void JoinTimesOutWhileWorkersRunAndAbortEndsThem()
        {
            // A 60-second delay keeps both workers inside ProcessItem well past the 200 ms Join,
            // so that Join must report false.
            _Processor.DelayMs = 60000;
            _Processor.Start(2, "Busy");
            _Processor.Enqueue("a");
            _Processor.Enqueue("b");
            // Two recorded thread names mean each worker is sleeping on its own item.
            WaitUntil(() => _Processor.Threads.Count == 2);
            _Stop.Set();
            Assert.False(_Processor.Join(200));

            _Processor.Abort();
            Assert.True(_Processor.Join(2000));
            // Items stays empty because both workers were aborted during the sleep, before
            // Items.Enqueue.
            Assert.Empty(_Processor.Items);
        }

        [Fact]
        public void PausedItemsWaitUntilThePauseEnds()
        {
            _Processor.Start(1, "Paused");
            _Processor.Pause(TimeSpan.FromMilliseconds(600));
            Assert.True(_Processor.IsPaused);
            Stopwatch watch = Stopwatch.StartNew();
            _Processor.Enqueue("late");

            WaitUntil(() => _Processor.Items.Count == 1);
            // The stopwatch starts after Pause returns, so it measures less than the full 600 ms;
            // the test accepts 500 ms or more.
            Assert.True(watch.ElapsedMilliseconds >= 500, watch.ElapsedMilliseconds + " ms");
            Assert.False(_Processor.IsPaused);
        }

        [Fact]
        public void EnqueueToFrontIsProcessedFirstOnceFlushed()
        {
            // Items go onto the queue directly, not through the processor, so no worker is woken;
            // EnqueueToFront puts "a" ahead of "b" and "c".
            _Queue.Enqueue("b");
            _Queue.Enqueue("c");
            _Queue.EnqueueToFront("a");
            _Processor.Start(1, "Ordered");
            Thread.Sleep(100);
            Assert.Empty(_Processor.Items);      // nothing signals the workers yet

            _Processor.Flush();
            WaitUntil(() => _Processor.Items.Count == 3);
            // With a single worker the processing order is the queue's order.
            Assert.Equal(new[] { "a", "b", "c" }, _Processor.Items);
        }

        [Fact]
        public void EnqueueToFrontFromSeveralThreadsKeepsEveryItem()
        {
            // Two threads push 2000 items each to the front at the same time; exactly 4000
            // afterwards shows no push was lost.
            Thread[] threads = Enumerable.Range(0, 2).Select(t => new Thread(() =>
            {
                for (int i = 0; i < 2000; i++) _Queue.EnqueueToFront(t + ":" + i);
            })).ToArray();
            foreach (Thread thread in threads) thread.Start();
            foreach (Thread thread in threads) thread.Join();
            Assert.Equal(4000, _Queue.Count);
        }

        [Fact]
        public void ThreadCountOutsideOneToTenIsRefused()
        {
            ArgumentOutOfRangeException ex = Assert.Throws<ArgumentOutOfRangeException>(() => _Processor.Start(0, "Worker"));
            // StartsWith rather than Equal, since an ArgumentException message can carry the
            // parameter name after the text.
            Assert.StartsWith(SharedResources.Exception_ThreadCount, ex.Message);
        }

        [Fact]
        public void NullItemIsRefused()
        {
            ArgumentNullException ex = Assert.Throws<ArgumentNullException>(() => _Processor.Enqueue(null));
            Assert.StartsWith(SharedResources.Exception_NullObject, ex.Message);
            Assert.Equal("item", ex.ParamName);
        }
    }
}
