// Stands in for the management service (a separate server that is not part of this code): the
// program that hosts it.
using System;
using System.Threading;

namespace Stubs.ManagementService
{
    public static class Program
    {
        /// <summary>
        /// ManagementService.exe PORT FARMDATAFILE DATAFOLDER: serves IManagementService on
        /// net.tcp://127.0.0.1:PORT until the process is stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 3 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: ManagementService.exe PORT FARMDATAFILE DATAFOLDER");
                return -1;
            }
            Uri address = ManagementServiceHost.Start(port, args[1], args[2]);
            Console.WriteLine("Management service stand-in listening on " + address);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
