/*
 * Records the export service's port when it is announced through the IController service:
 * AnnounceExportServicePort stores the port before setting the static signal, so a thread woken by
 * that signal reads the stored value.
 */
using System.Threading;
using UpgradeObjects.Service;

namespace UpgradeBackupSets.Service
{
    internal class Controller : ServiceBase, IController
    {
        #region Static Variables

        internal static int ExportServicePort { get; private set; }

        private static ManualResetEvent exportServiceSignal = new ManualResetEvent(false);
        internal static ManualResetEvent ExportServiceSignal
        {
            get { return exportServiceSignal; }
        }

        #endregion Static Variables

        public void AnnounceExportServicePort(int port)
        {
            ExportServicePort = port;
            exportServiceSignal.Set();
        }
    }
}
