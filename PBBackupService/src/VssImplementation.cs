using Alphaleonis.Win32.Vss;

namespace Melretro.Pointbackup.Service.Backup.VSS
{
    /// <summary>
    /// The VSS implementation of this platform, loaded once.
    /// </summary>
    internal sealed class VssImplementation
    {
        #region Fields

        private static readonly VssImplementation instance = new VssImplementation();
        private readonly IVssImplementation implementation = VssUtils.LoadImplementation();

        #endregion

        #region Properties

        internal static VssImplementation Instance
        {
            get { return instance; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// A new requester session; the caller disposes it.
        /// </summary>
        internal IVssBackupComponents CreateVssBackupComponents()
        {
            return implementation.CreateVssBackupComponents();
        }

        #endregion
    }
}
