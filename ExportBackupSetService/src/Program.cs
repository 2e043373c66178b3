using System;
using System.Reflection;
using System.Threading;
using Melretro.Pointbackup.Shared;
using ExportBackupSetService.Service;
using UpgradeObjects.Service;

namespace ExportBackupSetService
{
    /// <summary>
    /// Helper process of UpgradeBackupSets and, built as ExportRepositoryService.exe, of
    /// UpgradeRepository. It runs with the earlier release's assemblies, reads that release's
    /// backup sets and repository rows for the tool and hands them over as UpgradeObjects types.
    /// Its log files are named after the program.
    /// </summary>
    internal class Program
    {
        #region Static Variables

        /// <summary>
        /// Set by IBackupSetExport.ShutdownService; Main returns once it is set.
        /// </summary>
        public static ManualResetEvent ShutdownHandle = new ManualResetEvent(false);

        #endregion Static Variables

        /// <summary>
        /// The only argument is the port of the tool's IController endpoint. The export endpoint
        /// is registered on the first free port from 49152 up, announced to the tool, and served
        /// until the tool shuts it down.
        /// </summary>
        private static int Main(string[] args)
        {
            string programName = Assembly.GetEntryAssembly().GetName().Name;
            Logger.Instance.Initialize(programName);

            int controllerPort;
            if (args.Length != 1 || !int.TryParse(args[0], out controllerPort))
            {
                Console.Error.WriteLine("Usage: {0}.exe <port of the upgrade tool>", programName);
                return -1;
            }

            int port = 49152;
            bool serviceRegistered = false;

            while (port < 65535)
            {
                try
                {
                    Broker.RegisterService(typeof(BackupSetExport),
                                           new Uri(string.Format("tcp://127.0.0.1:{0}", port)),
                                           typeof(IBackupSetExport).FullName);
                    serviceRegistered = true;
                }
                catch (BrokerRegistrationException)
                {
                    port++;
                    continue;
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(e);
                }

                break;
            }

            if (!serviceRegistered)
            {
                Console.Error.WriteLine("{0} could not register on a dynamic port.", programName);
                return -1;
            }

            try
            {
                Broker.GetServiceInstance<IController>(new Uri(string.Format("tcp://127.0.0.1:{0}", controllerPort)))
                      .AnnounceExportServicePort(port);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                return -1;
            }

            ShutdownHandle.WaitOne();
            return 0;
        }
    }
}
