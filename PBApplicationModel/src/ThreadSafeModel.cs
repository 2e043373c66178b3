namespace Melretro.Pointbackup.Application.ManagementModels
{
    /// <summary>
    /// Base of the console models, whose state the UI thread and background workers share.
    /// </summary>
    public abstract class ThreadSafeModel
    {
        /// <summary>
        /// The lock of the model's shared state.
        /// </summary>
        protected readonly object SyncRoot = new object();

        /// <summary>
        /// A value that threads swap as a whole; reads and writes take the model's lock.
        /// </summary>
        protected sealed class ThreadSafeValue<T> where T : class
        {
            private readonly object _SyncRoot;
            private T _Value;

            public ThreadSafeValue(object syncRoot, T value)
            {
                _SyncRoot = syncRoot;
                _Value = value;
            }

            public T Value
            {
                get { lock (_SyncRoot) { return _Value; } }
                set { lock (_SyncRoot) { _Value = value; } }
            }
        }
    }
}
