using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.Pointbackup.Service.Backup.VSS.Backup;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;

namespace Melretro.Pointbackup.Service.Backup
{
    /// <summary>
    /// Entry point of the backup service. With a command it does that one job and exits: 0 when it
    /// worked, -1 with the message printed when it did not. Without one it runs as the service
    /// until its standard input closes.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            Logger.Instance.Initialize("PBBackupService");

            List<string> argsList = new List<string>(args);

            bool enableLog = ArgumentHelper.ProcessFlag(argsList, "-debug");
            if (enableLog || BackupServer.Instance.ServiceConfig.Debug)
                Logger.Instance.LogToDebugFile();

            try
            {
                if (ArgumentHelper.ProcessFlag(argsList, "-backup"))
                {
                    Backup(argsList);
                }
                else
                {
                    RunService();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Logger.Instance.Error(e);
                Environment.Exit(-1);
            }

            Environment.Exit(0);
        }

        /// <summary>
        /// -backup -backupsetroot DIR -components NAME[,NAME...] [-differential] [-encryptionkey KEY]:
        /// backs up the named components of this server into a new set under DIR and prints the set
        /// folder, the status and the operation's messages.
        /// </summary>
        private static void Backup(List<string> argsList)
        {
            string backupSetRoot = ArgumentHelper.ProcessSingleArgument(argsList, "-backupsetroot");
            if (string.IsNullOrEmpty(backupSetRoot))
            {
                throw new PBException("The root directory the backup set is written under must be specified. (-backupsetroot)");
            }

            string components = ArgumentHelper.ProcessSingleArgument(argsList, "-components") ?? string.Empty;
            bool differential = ArgumentHelper.ProcessFlag(argsList, "-differential");
            string encryptionKey = ArgumentHelper.ProcessSingleArgument(argsList, "-encryptionkey");

            var operation = VssBackupOperation.CreateBackup(backupSetRoot,
                                                            components.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToList(),
                                                            differential, encryptionKey);
            operation.Run();

            Console.WriteLine(operation.OperationConfig.BackupSetDirectory);
            Console.WriteLine(operation.StatusCode);
            if (operation.StatusCode == OperationStatusCode.Failed)
            {
                throw new PBException(operation.Output);
            }
            foreach (var message in operation.OperationMessages)
            {
                Console.WriteLine("{0}: {1}", message.Level, message.Message);
            }
        }

        /// <summary>
        /// Hosts the service at its endpoint until standard input closes.
        /// </summary>
        private static void RunService()
        {
            Uri address = BackupServer.Instance.Start();
            Console.WriteLine("Backup service listening on {0}; close standard input to stop it.", address);
            Console.In.ReadToEnd();
            Logger.Instance.Info("Backup service stopped.");
        }
    }
}
