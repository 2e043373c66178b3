/*
 * Upgrades each backup set directory under a root folder by moving it into a "1.1 backups"
 * subfolder and rebuilding it in place through a PartialBackupEngine. Main first registers the
 * Controller service on a free local TCP port, starts ExportBackupSetService.exe with that port,
 * and waits for it to announce its own port through Controller. The export service proxy then
 * feeds backup set metadata and object data to UpgradeDirectories and UpgradeDirectory. A
 * directory that fails is moved back to its original place, and any failure or skip makes the
 * process exit with -1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Melretro.Pointbackup.Service.Backup.Partial.Backup;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using UpgradeBackupSets.Service;
using UpgradeObjects.Lightweight;
using UpgradeObjects.Service;

namespace UpgradeBackupSets
{
    internal class Program
    {
        #region Static Variables

        public  static ManualResetEvent ShutdownHandle = new ManualResetEvent(false);

        #endregion Static Variables

        private static void Main(string[] args)
        {
            Logger.Instance.Initialize("UpgradeBackupSets");

            List<string> argsList = new List<string>(args);

            // The flag and argument helpers take a list so that recognised switches can be handled
            // one at a time from a mutable copy of args.
            bool enableLog = ArgumentHelper.ProcessFlag(argsList, "-debug");
            if (enableLog)
                Logger.Instance.LogToDebugFile();

            string backupSetRootDirectory = "";
            string backupSetCopyRootDirectory = "";
            Guid specifiedBackupSetGuid = Guid.Empty;

            backupSetRootDirectory = ArgumentHelper.ProcessSingleArgument(argsList, "-backupsetroot");

            if (string.IsNullOrEmpty(backupSetRootDirectory))
            {
                Console.Error.WriteLine("The root directory backup sets are stored in must be specified to upgrade backup sets. (-backupsetroot)");
                Environment.Exit(-1);
            }

            // The copy root sits inside the backup root, so for a root of D:\Sets it is
            // D:\Sets\1.1 backups; UpgradeDirectories later skips this folder because its name
            // does not parse as a Guid.
            backupSetCopyRootDirectory = Path.Combine(backupSetRootDirectory, "1.1 backups");

            //optionally search only for a specified backup set guid
            string backupSetGuidArg = ArgumentHelper.ProcessSingleArgument(argsList, "-backupsetguid");

            if (!string.IsNullOrEmpty(backupSetGuidArg))
            {
                try
                {
                    // A parse failure is swallowed and leaves specifiedBackupSetGuid at
                    // Guid.Empty, which the check below reports as an invalid guid.
                    specifiedBackupSetGuid = new Guid(backupSetGuidArg);
                }
                catch
                {
                }

                if(specifiedBackupSetGuid == Guid.Empty)
                {
                    Console.Error.WriteLine("The backup set guid specified is not a valid guid. (-backupsetguid)");
                    Environment.Exit(-1);
                }
            }

            // Ports are tried upward from 49152, and the loop condition means 65535 itself is
            // never tried; if 49152 and 49153 raise BrokerRegistrationException, the service
            // registers on 49154.
            int port = 49152;
            bool serviceRegistered = false;

            while (port < 65535)
            {
                try
                {
                    Broker.RegisterService(typeof(Controller),
                                           new Uri(
                                               string.Format("tcp://127.0.0.1:{0}", port)),
                                               typeof(IController).FullName);

                    serviceRegistered = true;
                }
                catch (BrokerRegistrationException )
                {
                    port++;
                    continue;
                }
                catch (Exception e)
                {
                    // Any other registration error is logged and ends the search with
                    // serviceRegistered still false, so the process exits below instead of trying
                    // further ports.
                    Logger.Instance.Error(e);
                }

                break;
            }

            if(!serviceRegistered)
            {
                Console.Error.WriteLine("UpgradeBackupSets could not find an open dynamic port to register on.");
                Environment.Exit(-1);
            }

            // The export service executable must be in an ExportBackupSetService folder next to
            // the entry assembly; it gets this process's port as its only argument and runs with
            // its own folder as working directory.
            String exportServiceDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ExportBackupSetService");
            String exportServiceExePath = Path.Combine(exportServiceDirectory, "ExportBackupSetService.exe");
            ProcessStartInfo processInfo
                = new ProcessStartInfo(exportServiceExePath)
                      {
                          Arguments = port.ToString(),
                          ErrorDialog = false,
                          WorkingDirectory = exportServiceDirectory
                      };
            // Main then blocks for up to 30 seconds on Controller.ExportServiceSignal, which is
            // set only when AnnounceExportServicePort is invoked on the registered Controller.
            Process.Start(processInfo);

            //If the service does not announce itself in time, exit
            if (!Controller.ExportServiceSignal.WaitOne(new TimeSpan(0, 0, 30), false))
            {
                Console.Error.WriteLine("UpgradeBackupSets timed out waiting for the backup set export service to announce itself.");
                Environment.Exit(-1);
            }

            // The proxy is built from the port stored by AnnounceExportServicePort, which is
            // already set once the signal has fired.
            IBackupSetExport exportService = Broker.GetServiceInstance<IBackupSetExport>(
                new Uri(string.Format("tcp://127.0.0.1:{0}", Controller.ExportServicePort)));

            if (enableLog)
                exportService.EnableLogToDebugFile();

            bool errorOccurred = false;

            try
            {
                errorOccurred = UpgradeDirectories(exportService, backupSetRootDirectory, backupSetCopyRootDirectory, specifiedBackupSetGuid);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(string.Format("Failed to upgrade backup set directories due to: {0}", e.Message));
                Logger.Instance.Error(e);
                errorOccurred = true;
            }

            Console.WriteLine("Shutting down export service...");

            try
            {
                // Errors while shutting down the export service are swallowed so the exit code
                // reflects only the upgrade result.
                exportService.ShutdownService();
            }
            catch { }

            if (errorOccurred)
                Environment.Exit(-1);

            Environment.Exit(0);
        }


        /// <summary>
        /// Returns true if any directory failed; because UpgradeDirectory reports skips as
        /// exceptions, already upgraded or unsuccessful sets also count as failures, while the
        /// remaining directories are still processed.
        /// </summary>
        private static bool UpgradeDirectories(IBackupSetExport exportService, string backupSetRoot, string backupSetRootCopy, Guid specifiedBackupSetGuid)
        {
            bool errorOccurred = false;

            if(specifiedBackupSetGuid != Guid.Empty)
            {
                Console.WriteLine("Upgrading backup sets in {0}...", backupSetRoot);
            }

            string[] directories;

            // With a guid given, the search pattern is the guid's text, so only a directory with
            // that name is returned; otherwise every direct subdirectory is a candidate.
            if (specifiedBackupSetGuid == Guid.Empty)
                directories = Directory.GetDirectories(backupSetRoot);
            else
                directories = Directory.GetDirectories(backupSetRoot, specifiedBackupSetGuid.ToString());

            foreach (string directory in directories)
            {
                try
                {
                    string directoryName = Path.GetFileName(directory);

                    Guid backupSetGuid;

                    try
                    {
                        backupSetGuid = new Guid(directoryName);
                    }
                    catch //skip directory, not a backupset dir
                    {
                        // Directories whose names are not Guids, such as the "1.1 backups" folder,
                        // are skipped without counting as an error.
                        continue;
                    }

                    try
                    {
                        UpgradeDirectory(exportService, backupSetRoot, backupSetRootCopy, directory, backupSetGuid);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e.Message);
                        Logger.Instance.Debug(e);

                        errorOccurred = true;
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    errorOccurred = true;
                    Logger.Instance.Debug(e);
                }
            }

            return errorOccurred;
        }

        /// <summary>
        /// Reads metadata from the original location, moves the directory into the copy root, and
        /// has the engine read from the copy root while it is given backupSetRoot as well; on
        /// failure the move is undone.
        /// </summary>
        private static void UpgradeDirectory(IBackupSetExport exportService, string backupSetRoot, string backupSetRootCopy, string directory, Guid backupSetGuid)
        {
            //get backup set metadata to see if upgrade should proceed
            UpgradePartialBackupSetMetadata upgradePartialBackupSetMetadata;

            try
            {
                // A FileLoadException from the metadata read is taken to mean the directory is
                // already in the upgraded format.
                upgradePartialBackupSetMetadata = exportService.GetBackupSetMetadata(backupSetGuid, backupSetRoot);
            }
            catch (FileLoadException)
            {
                //the backupset has already been upgraded, skip the directory
                throw new Exception(string.Format("Skipping directory {0}: Directory has already been upgraded.", directory));
            }

            //if the operation is not successful or partial skip the directory, and leave the operation log alone
            if (upgradePartialBackupSetMetadata.OperationStatus != RestoreModel.OperationStatusEnum.Successful &&
                upgradePartialBackupSetMetadata.OperationStatus != RestoreModel.OperationStatusEnum.Partial)
            {
                throw new Exception(string.Format("Skipping directory {0}: Directory is from an unsuccessful backup.", directory));
            }

            //backup dir up by renaming it
            string directoryBackup = Path.Combine(backupSetRootCopy, backupSetGuid.ToString());

            // An existing copy is never overwritten; the check also gives a clearer message than
            // the failure Directory.Move would raise on an existing destination.
            if(Directory.Exists(directoryBackup))
                throw new Exception(string.Format("Unable to create backup of {0}.  A backup already exists in the \"1.1 backups\" folder.", backupSetGuid));

            // CreateDirectory makes the copy root on first use and does nothing if it already
            // exists.
            Directory.CreateDirectory(backupSetRootCopy);
            // After this move the original path no longer exists, so everything below reads the
            // set from its location under the copy root.
            Directory.Move(directory, directoryBackup);

            try
            {
                Console.WriteLine(string.Format("Converting directory {0}...", directory));

                //get lightweight object metadata for all objects in backup set
                Dictionary<Guid, UpgradeObjects.Lightweight.UpgradePBSerializedObject> lightweightObjects = exportService.GetLightweightObjects(backupSetGuid, backupSetRootCopy);

                PartialBackupEngine partialBackupEngine = new PartialBackupEngine(backupSetGuid, backupSetRootCopy, backupSetRoot, lightweightObjects,
                                                                                  upgradePartialBackupSetMetadata.OperationData, exportService);

                partialBackupEngine.BackupSelectedObjects();
            }
            catch
            {
                //if there's a problem restore the original directory and rethrow
                try
                {
                    // Whatever now exists at the original path is removed recursively, since
                    // Directory.Move fails when its destination already exists.
                    if (Directory.Exists(directory))
                        Directory.Delete(directory, true);

                    Directory.Move(directoryBackup, directory);
                }
                catch (Exception e)
                {
                    // If the move back fails, the copy is left in the "1.1 backups" folder and
                    // only this message records where it is.
                    Console.Error.WriteLine(
                        string.Format("Failed to move 1.1 backup directory {0} back to original location {1} because of: {2}",
                                      directoryBackup, directory, e.Message));
                }

                // The original exception is rethrown so UpgradeDirectories counts this directory
                // as failed.
                throw;
            }
        }
    }
}
