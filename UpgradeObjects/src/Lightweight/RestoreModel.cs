namespace UpgradeObjects.Lightweight
{
    /// <summary>
    /// Values that describe a backup or restore operation on both sides of the upgrade.
    /// </summary>
    public class RestoreModel
    {
        /// <summary>
        /// How an operation ended. The values match the earlier release's, which the helper casts.
        /// </summary>
        public enum OperationStatusEnum
        {
            Successful = 0,
            Partial = 1,
            Failed = 2
        }
    }
}
