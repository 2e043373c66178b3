namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// Outcome of an operation: still running, done, done with some components left out, or
    /// failed.
    /// </summary>
    public enum OperationStatusCode
    {
        Running,
        Successful,
        Partial,
        Failed
    }
}
