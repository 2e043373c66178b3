using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Melretro.Pointbackup.Shared.Helpers
{
    /// <summary>
    /// Runs work over the items of a list.
    /// </summary>
    public static class ConcurrencyHelper
    {
        /// <summary>
        /// Calls the action for every item, in parallel on pool threads. Returns when every call
        /// has ended; failures reach the caller as an AggregateException.
        /// </summary>
        public static void ProcessData<T>(IList<T> items, Action<T> action, bool runSequentially)
        {
            Parallel.ForEach(items, action);
        }
    }
}
