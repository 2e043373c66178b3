/*
 * Receives the export service's port through the broker-registered controller, storing it in
 * static state and setting a static event that Main waits on before connecting.
 */
using System;
using System.Threading;

namespace UpgradeRepository.Service
{
	class Controller : UpgradeObjects.Service.ServiceBase, UpgradeObjects.Service.IController, UpgradeObjects.Service.IServiceBase
	{
		private static ManualResetEvent exportServiceSignal = new ManualResetEvent( false );
		internal static int ExportServicePort { get; private set; }
		internal static ManualResetEvent ExportServiceSignal { get { return exportServiceSignal; } }

		public void AnnounceExportServicePort( Int32 port )
		{
			ExportServicePort = port;
			exportServiceSignal.Set();
		}
	}
}
