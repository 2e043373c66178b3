// Stands in for the management service (a separate server that is not part of this code): where
// it listens and which files it answers from.
using System;
using System.IO;
using Melretro.Pointbackup.Shared.Service;
using Melretro.Pointbackup.Shared.Service.Management;
using Melretro.Pointbackup.Soa.Wcf;

namespace Stubs.ManagementService
{
    public static class ManagementServiceHost
    {
        /// <summary>
        /// The farm data file (see FarmData).
        /// </summary>
        public static string FarmDataFile { get; private set; }

        /// <summary>
        /// The folder of alerts.xml and alertconfig.xml (see AlertStore).
        /// </summary>
        public static string DataFolder { get; private set; }

        /// <summary>
        /// Hosts the service over WCF on 127.0.0.1:port and returns its base address. One stand-in
        /// per process.
        /// </summary>
        public static Uri Start(int port, string farmDataFile, string dataFolder)
        {
            FarmDataFile = Path.GetFullPath(farmDataFile);
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            Uri address = new Uri(Broker.GetBaseAddressForProvider("127.0.0.1", port));
            new WcfBroker().RegisterService<ManagementService, IManagementService>(address);
            return address;
        }
    }
}
