using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melretro.IO;
using Melretro.Pointbackup.Service.Backup.VSS;
using Melretro.Pointbackup.Service.Backup.VSS.Backup;
using Melretro.Pointbackup.Service.Backup.VSS.Helpers;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;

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
                else if (ArgumentHelper.ProcessFlag(argsList, "-listbackupsets"))
                {
                    ListBackupSets(argsList);
                }
                else if (ArgumentHelper.ProcessFlag(argsList, "-importbackupset"))
                {
                    ImportBackupSet(argsList);
                }
                else if (ArgumentHelper.ProcessFlag(argsList, "-farmconfigfile"))
                {
                    GetFarmConfigFile(argsList);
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
            string backupSetRoot = GetRequiredArgument(argsList, "-backupsetroot", "The root directory the backup set is written under must be specified.");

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
        /// -listbackupsets -backupsetroot DIR: reads every folder of DIR named by a guid as a backup
        /// set and prints each set found (folders that hold none are left out) with its components,
        /// both passes merged, and its farm configuration files.
        /// </summary>
        private static void ListBackupSets(List<string> argsList)
        {
            string backupSetRoot = GetRequiredArgument(argsList, "-backupsetroot", "The root directory of the backup sets must be specified.");
            var requests = VssBackupOperation.GetBackupSetRequests(new DiskStorageOptions(), backupSetRoot);
            foreach (var backupSet in VssBackupSetHelper.GetVssBackupSets(requests).OrderBy(s => s.BackupSetDirectoryName, StringComparer.Ordinal))
            {
                Console.WriteLine("{0} {1} version {2}", backupSet.BackupSetGuid, backupSet.BackupType, backupSet.BackupSetAssemblyVersion);
                Console.WriteLine("  components: {0}", string.Join(", ", backupSet.VssComponents.Select(c => c.Name)));
                Console.WriteLine("  full farm restore eligible: {0}, search restore eligible: {1}", backupSet.FullFarmRestoreEligible, backupSet.SearchRestoreEligible);
                bool hasFarmConfig = Directory.Exists(Path.Combine(backupSet.BackupSetDirectory, SharedResources.FullFarmBackup_FarmConfigurationFolder));
                Console.WriteLine("  farm configuration files: {0}", hasFarmConfig
                    ? string.Join(", ", VssBackupSetHelper.GetFarmConfigFileList(backupSet.StorageOptions, backupSet.BackupSetDirectory)) : "");
            }
        }

        /// <summary>
        /// -importbackupset -backupsetroot DIR -backupsetdirectory NAME: recreates the operation of the
        /// set DIR/NAME under a new operation id, keeps it with the service's operations, and prints
        /// the operation read back: its id and its components.
        /// </summary>
        private static void ImportBackupSet(List<string> argsList)
        {
            string backupSetRoot = GetRequiredArgument(argsList, "-backupsetroot", "The root directory of the backup set must be specified.");
            string backupSetDirectory = GetRequiredArgument(argsList, "-backupsetdirectory", "The folder of the backup set must be specified.");
            string operationsFolder = VssSPProtectionProvider.OperationsFolder;
            var keptOperations = Directory.Exists(operationsFolder) ? Directory.GetFiles(operationsFolder) : new string[0];

            VssBackupSetHelper.ImportBackupSet(new DiskStorageOptions(), backupSetRoot, backupSetDirectory, BackupServer.Instance.ServiceConfig.ManagementService);

            foreach (var file in Directory.GetFiles(operationsFolder).Except(keptOperations))
            {
                using (var stream = System.IO.File.OpenRead(file))
                {
                    var operationConfig = SharedHelper.Convert<VssOperationConfig>(stream);
                    Console.WriteLine(operationConfig.OperationGuid);
                    Console.WriteLine("  components: {0}", string.Join(", ", operationConfig.Components.Select(c => c.Name)));
                }
            }
        }

        /// <summary>
        /// -farmconfigfile -backupsetroot DIR -backupsetdirectory NAME -file FILE -out PATH: writes
        /// the farm configuration file FILE of the set DIR/NAME to PATH (a .pbfc file as it is kept,
        /// any other file gzipped).
        /// </summary>
        private static void GetFarmConfigFile(List<string> argsList)
        {
            string backupSetRoot = GetRequiredArgument(argsList, "-backupsetroot", "The root directory of the backup set must be specified.");
            string backupSetDirectory = GetRequiredArgument(argsList, "-backupsetdirectory", "The folder of the backup set must be specified.");
            string file = GetRequiredArgument(argsList, "-file", "The farm configuration file must be named.");
            string outPath = GetRequiredArgument(argsList, "-out", "The file to write must be specified.");

            System.IO.File.WriteAllBytes(outPath, VssBackupSetHelper.GetFarmConfigFile(new DiskStorageOptions(), Path.Combine(backupSetRoot, backupSetDirectory), file));
        }

        /// <summary>
        /// The value of the argument; throws with the message and the argument's name when it is
        /// missing.
        /// </summary>
        private static string GetRequiredArgument(List<string> argsList, string name, string message)
        {
            string value = ArgumentHelper.ProcessSingleArgument(argsList, name);
            if (string.IsNullOrEmpty(value))
            {
                throw new PBException(string.Format("{0} ({1})", message, name));
            }

            return value;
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
