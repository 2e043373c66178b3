// Stands in for SQL Server (the repository's database server, which cannot be had here): the
// program that listens for the clients' tabular data stream (TDS) connections.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs.SqlServer
{
    public static class Program
    {
        /// <summary>
        /// SqlServer.exe PORT DATAFILE: answers System.Data.SqlClient on 127.0.0.1:PORT from the
        /// data file (see Repository) until the process is stopped, one thread per connection.
        /// </summary>
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: SqlServer.exe PORT DATAFILE");
                return -1;
            }
            Repository repository = new Repository(args[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + port);
            while (true)
            {
                TdsSession session = new TdsSession(listener.AcceptTcpClient(), repository);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }
}
