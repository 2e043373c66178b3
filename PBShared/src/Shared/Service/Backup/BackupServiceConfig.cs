/*
 * Holds the backup service's tunable settings on top of the shared ServiceConfig base, with
 * defaults set in the constructor. ReadValues loads them from the executable's appSettings, and
 * SyncValues overlays a subset from a ServiceConfiguration and reports whether any of them
 * changed. WriteValues rewrites the whole appSettings section from the current fields. Both
 * ReadValues and WriteValues pass through VerifyParamsAreValid, which resets out-of-range values
 * to defaults with a warning, so the stored values can differ from what the file held. CopyTo
 * moves a subset of the fields onto another instance, and ToString lists fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.Service.Management;

namespace Melretro.Pointbackup.Shared.Service.Backup
{
    /// <summary>
    /// Marked serializable, so every field below, including the provider dictionary, takes part in
    /// runtime serialization; any new field must itself be of a serializable type.
    /// </summary>
    [Serializable]
    public sealed class BackupServiceConfig : ServiceConfig
    {        
        #region Private Fields

        private string managementService;
        private int maxNumberConcurrentOperations;
        private int writeBlockSize;
        private bool sendStatus;
        private int progressStatusInterval;
        /// <summary>
        /// Starts true through this initializer, which the constructor leaves alone, so it stays
        /// true until the backupFarmConfig key or the setter changes it.
        /// </summary>
        private bool backupFarmConfig = true;
        private ThreadPriority engineThreadPriority;
        private bool fileReadNoCache;
        private int spFileMemoryRestoreLimit;
        private string spFileRestoreTempFileDirectory;
        private int maxNumWorkflowHistoryListItems;
        private SoaProviderType soaProvider;
        /// <summary>
        /// Has no setter and no constructor default, so it stays 0 until ReadValues or SyncValues
        /// supplies a value.
        /// </summary>
        private int _SoaTimeout;
        private bool waitForDestinationFileClose;
        private int fileCopierBufferSize;
        /// <summary>
        /// Like backupFarmConfig, this is true by initializer and is not touched by the
        /// constructor.
        /// </summary>
        private bool fileOpenNoBuffering = true;
        private int indexMaxBufferedDocs;
        private int indexRamBufferSizeMB;
        /// <summary>
        /// Has no default, so it stays null unless the key is present; WriteValues still adds the
        /// key with whatever value this holds.
        /// </summary>
        private string tsmClientOptionsFilePath;
        private int numListBackupThreads;
        private int serviceStatusTimeout;
        private int _HeartbeatInterval;
        /// <summary>
        /// After VerifyParamsAreValid this is uppercased and is "TMP", "TEMP" or a directory that
        /// existed when it was checked.
        /// </summary>
        private string _TemporalFolder;
        /// <summary>
        /// The reference is created once in the constructor; ParseFarmConfiguration adds to it and
        /// nothing in this class clears it, so a second ReadValues on the same instance hits the
        /// names already present.
        /// </summary>
        private readonly IDictionary<string, Guid> vssProvidersConfig;
        /// <summary>
        /// Raw text of the vssProvidersConfig key, kept so that WriteValues can write it back
        /// unchanged; the dictionary itself is never turned back into appSettings text.
        /// </summary>
        private string vssProvidersConfigStr;
        private int _VssComponentsRefreshInterval;
        private int _VssTimeoutInSeconds;
        private int _LiverServersRefreshInterval;

        #endregion Private Fields

        #region Properties

        public string ManagementService
        {
            get { return managementService; }
            set { managementService = value; }
        }

        public int MaxNumberConcurrentOperations
        {
            get { return maxNumberConcurrentOperations; }
            set { maxNumberConcurrentOperations = value; }
        }

        public int WriteBlockSize
        {
            get { return writeBlockSize; }
            set { writeBlockSize = value; }
        }

        public bool SendStatus
        {
            get { return sendStatus; }
            set { sendStatus = value; }
        }

        public int ProgressStatusInterval
        {
            get { return progressStatusInterval; }
            set { progressStatusInterval = value; }
        }

        public ThreadPriority EngineThreadPriority
        {
            get { return engineThreadPriority; }
            set { engineThreadPriority = value; }
        }

        public bool FileReadNoCache
        {
            get { return fileReadNoCache; }
            set { fileReadNoCache = value; }
        }

        public int SpFileMemoryRestoreLimit
        {
            get { return spFileMemoryRestoreLimit; }
            set { spFileMemoryRestoreLimit = value; }
        }

        public string SpFileRestoreTempFileDirectory
        {
            get { return spFileRestoreTempFileDirectory; }
            set { spFileRestoreTempFileDirectory = value; }
        }

        public int MaxNumWorkflowHistoryListItems
        {
            get { return maxNumWorkflowHistoryListItems; }
            set { maxNumWorkflowHistoryListItems = value; }
        }

        public Uri BackupServiceEndpoint
        {
            get { return new Uri(Broker.GetBaseAddressForProvider("0.0.0.0", BackupServiceTcpPort)); }
        }

        public SoaProviderType SoaProvider
        {
            get { return soaProvider; }
            set { soaProvider = value; }
        }

        /// <summary>
        /// Read-only from outside: only ReadValues (key soaTimeoutSeconds, 300 on a malformed
        /// number) and SyncValues change it.
        /// </summary>
        public int SoaTimeout
        {
            get { return _SoaTimeout; }
        }

        public bool BackupFarmConfig
        {
            get { return backupFarmConfig; }
            set { backupFarmConfig = value; }
        }

        public bool WaitForDestinationFileClose
        {
            get { return waitForDestinationFileClose; }
            set { waitForDestinationFileClose = value; }
        }

        public int FileCopierBufferSize
        {
            get { return fileCopierBufferSize; }
            set { fileCopierBufferSize = value; }
        }

        public bool FileOpenNoBuffering
        {
            get { return fileOpenNoBuffering; }
            set { fileOpenNoBuffering = value; }
        }

        public int IndexMaxBufferedDocs
        {
            get { return indexMaxBufferedDocs; }
            set { indexMaxBufferedDocs = value; }
        }

        public int IndexRamBufferSizeMB
        {
            get { return indexRamBufferSizeMB; }
            set { indexRamBufferSizeMB = value; }
        }

        public string TsmClientOptionsFilePath
        {
            get { return tsmClientOptionsFilePath; }
            set { tsmClientOptionsFilePath = value; }
        }

        public int NumListBackupThreads
        {
            get { return numListBackupThreads; }
            set { numListBackupThreads = value; }
        }

        public int ServiceStatusTimeout
        {
            get { return serviceStatusTimeout; }
            set { serviceStatusTimeout = value; }
        }


        public int HeartbeatInterval
        {
            get { return _HeartbeatInterval; }
            set { _HeartbeatInterval = value; }
        }

        public string TemporalFolder
        {
            get { return _TemporalFolder; }
            set { _TemporalFolder = value; }
        }

        /// <summary>
        /// Only the reference is fixed, so callers can add or remove entries directly; keys compare
        /// case-insensitively under the current culture, so "Vol1" and "VOL1" are the same entry.
        /// </summary>
        public IDictionary<string, Guid> VssProvidersConfig
        {
            get { return vssProvidersConfig; }
        }

        public int VssComponentsRefreshInterval
        {
            get { return _VssComponentsRefreshInterval; }
            set { _VssComponentsRefreshInterval = value; }
        }

        /// <summary>
        /// Only ReadValues and SyncValues set this; in ReadValues a missing or non-numeric
        /// vssTimeoutInSeconds key gives 300.
        /// </summary>
        public int VssTimeoutInSeconds
        {
            get { return _VssTimeoutInSeconds; }
        }

        public int LiveServersRefreshInterval
        {
            get { return _LiverServersRefreshInterval; }
            set { _LiverServersRefreshInterval = value; }
        }


        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Defaults that apply when a key is absent or empty in appSettings. The SOA timeout is not
        /// set here and stays 0 until ReadValues runs.
        /// </summary>
        public BackupServiceConfig()
        {
            managementService = "localhost";
            StatusCacheDir = "StatusCache\\BackupService";
            maxNumberConcurrentOperations = 1;
            writeBlockSize = 1048576;
            sendStatus = true;
            progressStatusInterval = 5;
            engineThreadPriority = ThreadPriority.Normal;
            spFileMemoryRestoreLimit = 104857600; // 100 MB
            // Evaluated at construction, so the default follows the process's temp-path
            // environment at that moment.
            spFileRestoreTempFileDirectory = Path.GetTempPath();
            maxNumWorkflowHistoryListItems = 100000;
            soaProvider = SoaProviderType.WCF;
            waitForDestinationFileClose = false;
            fileCopierBufferSize = 1048576;
            indexMaxBufferedDocs = 0;
            indexRamBufferSizeMB = 16;
            numListBackupThreads = 3;
            serviceStatusTimeout = 60;

            vssProvidersConfig = new Dictionary<string, Guid>(StringComparer.CurrentCultureIgnoreCase);
            _VssComponentsRefreshInterval = 600;
            // "TEMP" is one of the two names VerifyParamsAreValid accepts without checking for a
            // directory.
            _TemporalFolder = "TEMP";
            _VssTimeoutInSeconds = 300;
            _HeartbeatInterval = 300;
            _LiverServersRefreshInterval = 600;
        }

        /// <summary>
        /// Overlays nine settings from a ServiceConfiguration, passing each field's current value
        /// as the fallback argument to ToInt or ToString, and returns true if any of them ended up
        /// different. Each step saves the old value, assigns the new one, then ORs in the
        /// comparison. Example: if only heartbeatInterval moves from 300 to 120, hasChanged stays
        /// false through the first five keys, turns true there and stays true. The other settings
        /// of the class are not read here.
        /// </summary>
        public bool SyncValues(ServiceConfiguration properties)
        {
            // originalProperty is reused for each integer setting; the one string setting uses its
            // own variable below.
            int originalProperty = SqlQueryTimeout;
            SqlQueryTimeout = properties["sqlQueryTimeout"].ToInt(SqlQueryTimeout);
            bool hasChanged = originalProperty != SqlQueryTimeout;

            originalProperty = ManagementServiceTcpPort;
            ManagementServiceTcpPort = properties["managementServiceTcpPort"].ToInt(ManagementServiceTcpPort);
            hasChanged |= originalProperty != ManagementServiceTcpPort;

            originalProperty = BackupServiceTcpPort;
            BackupServiceTcpPort = properties["backupServiceTcpPort"].ToInt(BackupServiceTcpPort);
            hasChanged |= originalProperty != BackupServiceTcpPort;

            originalProperty = _SoaTimeout;
            _SoaTimeout = properties["soaTimeoutSeconds"].ToInt(_SoaTimeout);
            hasChanged |= originalProperty != _SoaTimeout;

            // The string != operator compares contents, so a new string instance holding the same
            // text does not count as a change.
            string originalTemporalFolder = _TemporalFolder;
            _TemporalFolder = properties["backupServiceVolumeExposureFolder"].ToString(_TemporalFolder);
            hasChanged |= originalTemporalFolder != _TemporalFolder;

            originalProperty = _HeartbeatInterval;
            _HeartbeatInterval = properties["heartbeatInterval"].ToInt(_HeartbeatInterval);
            hasChanged |= originalProperty != _HeartbeatInterval;

            originalProperty = _VssTimeoutInSeconds;
            _VssTimeoutInSeconds = properties["vssTimeoutInSeconds"].ToInt(_VssTimeoutInSeconds);
            hasChanged |= originalProperty != _VssTimeoutInSeconds;

            originalProperty = _LiverServersRefreshInterval;
            _LiverServersRefreshInterval = properties["liveServersInterval"].ToInt(_LiverServersRefreshInterval);
            hasChanged |= originalProperty != _LiverServersRefreshInterval;

            originalProperty = _VssComponentsRefreshInterval;
            _VssComponentsRefreshInterval = properties["vssComponentsInterval"].ToInt(_VssComponentsRefreshInterval);
            hasChanged |= originalProperty != _VssComponentsRefreshInterval;

            return hasChanged;

        }

        public void ReadValues()
        {
            // Opens the running executable's own configuration file, not a per-user file, and
            // reads from it.
            ReadValues(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None));
        }

        /// <summary>
        /// Reads the base settings first, then this class's keys. A key that is missing or empty
        /// leaves its current value. The first malformed value throws, and the broad catch then
        /// skips every key after it, leaving those keys at their earlier values (on a new
        /// instance, the constructor's defaults); VerifyParamsAreValid still runs afterward.
        /// </summary>
        public override void ReadValues(Configuration config)
        {
            // Base settings are read outside the try block, so an exception from the base escapes
            // this method and VerifyParamsAreValid does not run.
            base.ReadValues(config);

            try
            {
                KeyValueConfigurationCollection appSettings = config.AppSettings.Settings;

                string str = appSettings["prevalenceFlushAfterCommand"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    // bool.Parse accepts "true" or "false" in any letter case with surrounding
                    // whitespace; any other text throws FormatException and ends the try block
                    // here.
                    PrevalenceFlushAfterCommand = bool.Parse(str);
                }

                str = appSettings["managementService"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    managementService = str;
                }

                str = appSettings["maxNumberConcurrentOperations"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    // int.Parse throws FormatException on non-numeric text and OverflowException
                    // beyond the Int32 range, for example on "4294967296"; either one stops the
                    // remaining keys.
                    maxNumberConcurrentOperations = int.Parse(str);
                }

                str = appSettings["writeBlockSize"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    writeBlockSize = int.Parse(str);
                }

                str = appSettings["sendStatus"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    sendStatus = bool.Parse(str);
                }

                str = appSettings["progressStatusInterval"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    progressStatusInterval = int.Parse(str);
                }

                str = appSettings["engineThreadPriority"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    // Need to keep backwards compatibility with old notation
                    if (string.Compare(str, ThreadPriority.Normal.ToString(), true) == 0) 
                    {
                        // The comparisons ignore case, so "normal" or "BELOWNORMAL" are accepted.
                        engineThreadPriority = ThreadPriority.Normal;                        
                    }
                    else if (string.Compare(str, ThreadPriority.BelowNormal.ToString(), true) == 0)
                    {
                        engineThreadPriority = ThreadPriority.BelowNormal;                        
                    }
                    else if (string.Compare(str, ThreadPriority.Lowest.ToString(), true) == 0)
                    {
                        engineThreadPriority = ThreadPriority.Lowest;                        
                    }
                    else // Have not implemented otherwise yet - report & reset                    
                    {
                        // Any other text, including "Highest" and "AboveNormal", becomes Normal
                        // with a warning instead of throwing, so the later keys still load.
                        Logger.Instance.Warn(string.Format(SharedResources.Warning_InvalidEngineThreadPriority, ThreadPriority.Normal));
                        engineThreadPriority = ThreadPriority.Normal;                        
                    }
                }

                str = appSettings["fileReadNoCache"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    fileReadNoCache = bool.Parse(str);
                }

                str = appSettings["spFileMemoryRestoreLimit"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    spFileMemoryRestoreLimit = int.Parse(str);
                }

                str = appSettings["spFileRestoreTempFileDirectory"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    spFileRestoreTempFileDirectory = str;
                }

                str = appSettings["maxNumWorkflowHistoryListItems"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    maxNumWorkflowHistoryListItems = int.Parse(str);
                }

                str = appSettings["soaProvider"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    // Enum.Parse here is case-sensitive and also accepts a numeric string; a bad
                    // name is swallowed by the empty catch, which leaves soaProvider unchanged and
                    // lets the later keys load.
                    try { soaProvider = (SoaProviderType)Enum.Parse(typeof(SoaProviderType), str); }
                    catch { }
                }

                // SOA Timeout
                str = appSettings["soaTimeoutSeconds"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    // Unlike the other integers, a malformed value falls back to 300 instead of
                    // stopping the remaining keys; a missing key leaves the earlier value, which
                    // is 0 on a new instance.
                    try { _SoaTimeout = int.Parse(str); }
                    catch { _SoaTimeout = 300; }
                }
                
                str = appSettings["backupFarmConfig"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    backupFarmConfig = bool.Parse(str);
                }

                str = appSettings["backupServiceVolumeExposureFolder"].GetValueOrNull();
                // This key resets to "TEMP" when missing or empty rather than keeping the current
                // value.
                _TemporalFolder = !string.IsNullOrEmpty(str) ? str : "TEMP";

                str = appSettings["waitForDestinationFileClose"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    waitForDestinationFileClose = bool.Parse(str);
                }

                str = appSettings["fileCopierBufferSize"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    fileCopierBufferSize = int.Parse(str);
                }

                str = appSettings["fileOpenNoBuffering"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    fileOpenNoBuffering = bool.Parse(str);
                }

                str = appSettings["indexMaxBufferedDocs"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    indexMaxBufferedDocs = int.Parse(str);
                }

                str = appSettings["indexRamBufferSizeMB"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    indexRamBufferSizeMB = int.Parse(str);
                }

                str = appSettings["tsmClientOptionsFilePath"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    tsmClientOptionsFilePath = str;
                }

                str = appSettings["numListBackupThreads"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    numListBackupThreads = int.Parse(str);
                }

                str = appSettings["serviceStatusTimeoutSeconds"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    serviceStatusTimeout = int.Parse(str);
                }

                // Database Farm Support
                str = appSettings["vssProvidersConfig"].GetValueOrNull();
                if (!string.IsNullOrEmpty(str))
                {
                    // The raw text is stored even if parsing failed partway, so WriteValues writes
                    // back exactly what was read.
                    ParseFarmConfiguration(str);                    
                    vssProvidersConfigStr = str;
                }
              
                str = appSettings["vssTimeoutInSeconds"].GetValueOrNull();
                // int.TryParse returns false for null, empty or non-numeric text, so a missing key
                // resets the field to its default instead of keeping the current value. These last
                // four keys never throw; the defaults are 300, 300, 600 and 600.
                if (!int.TryParse(str, out _VssTimeoutInSeconds))
                {
                    _VssTimeoutInSeconds = 300;
                }

                str = appSettings["heartbeatInterval"].GetValueOrNull();
                if (!int.TryParse(str, out _HeartbeatInterval))
                {
                    _HeartbeatInterval = 300;
                }

                str = appSettings["liveServersInterval"].GetValueOrNull();
                if (!int.TryParse(str, out _LiverServersRefreshInterval))
                {
                    _LiverServersRefreshInterval = 600;
                }

                str = appSettings["vssComponentsInterval"].GetValueOrNull();
                if (!int.TryParse(str, out _VssComponentsRefreshInterval))
                {
                    _VssComponentsRefreshInterval = 600;
                }
            }
            catch (Exception ex)
            {
                // Logged at Debug level with the exception attached; nothing is rethrown.
                Logger.Instance.Debug(SharedResources.Exception_BackupServiceConfig_UsingDefaultValues, ex);
            }

            // Runs on both the normal and the failure path, so values read before a failure are
            // still range-checked.
            VerifyParamsAreValid();
        }

        /// <summary>
        /// Splits the text into pairs on SharedConstants.ConfigProviderIdDelimiter, splits each
        /// pair into a name and a GUID on ConfigVolumeProviderDelimiter, and adds them with both
        /// parts trimmed. A pair without the second delimiter fails at tokens[1], as does the empty
        /// pair left by a trailing pair delimiter; text that is not a GUID fails in new Guid, and a
        /// name already present (ignoring case) fails in Add. The catch logs and stops, so pairs
        /// before the bad one stay in the dictionary and the rest are skipped.
        /// </summary>
        private void ParseFarmConfiguration(string configValue)
        {
            try
            {
                string[] pairs = configValue.Split(SharedConstants.ConfigProviderIdDelimiter);
                foreach (string pair in pairs)
                {
                    string[] tokens = pair.Split(SharedConstants.ConfigVolumeProviderDelimiter);
                    // Add is used rather than the indexer, so a repeated name throws instead of
                    // overwriting the earlier GUID.
                    vssProvidersConfig.Add(tokens[0].Trim(), new Guid(tokens[1].Trim()));
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("Unable to parse the providers configuration from '{0}'.", configValue);
                Logger.Instance.Debug(message, ex);                
            }
        }

        public override void WriteValues()
        {
            // Runs first so that the range-checked values, not the raw ones, are saved.
            VerifyParamsAreValid();

            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // AllKeys returns an array, so removing entries inside the loop does not disturb the
            // iteration; every key not written again below or by the base is dropped from the
            // file.
            foreach (string key in config.AppSettings.Settings.AllKeys)
            {
                config.AppSettings.Settings.Remove(key);
            }

            // Runs on the emptied collection, so the base's keys are added fresh before this class
            // adds its own.
            WriteValues(config);

            config.AppSettings.Settings.Add("managementService", managementService);
            config.AppSettings.Settings.Add("maxNumberConcurrentOperations", maxNumberConcurrentOperations.ToString());
            config.AppSettings.Settings.Add("writeBlockSize", writeBlockSize.ToString());
            config.AppSettings.Settings.Add("sendStatus", sendStatus.ToString());
            config.AppSettings.Settings.Add("progressStatusInterval", progressStatusInterval.ToString());
            config.AppSettings.Settings.Add("engineThreadPriority", engineThreadPriority.ToString());
            config.AppSettings.Settings.Add("fileReadNoCache", fileReadNoCache.ToString());
            config.AppSettings.Settings.Add("spFileMemoryRestoreLimit", spFileMemoryRestoreLimit.ToString());
            config.AppSettings.Settings.Add("spFileRestoreTempFileDirectory", spFileRestoreTempFileDirectory);
            config.AppSettings.Settings.Add("maxNumWorkflowHistoryListItems", maxNumWorkflowHistoryListItems.ToString());
            config.AppSettings.Settings.Add("soaProvider", soaProvider.ToString());
            config.AppSettings.Settings.Add("waitForDestinationFileClose", waitForDestinationFileClose.ToString());
            config.AppSettings.Settings.Add("fileCopierBufferSize", fileCopierBufferSize.ToString());
            config.AppSettings.Settings.Add("fileOpenNoBuffering", fileOpenNoBuffering.ToString());
            config.AppSettings.Settings.Add("indexMaxBufferedDocs", indexMaxBufferedDocs.ToString());
            config.AppSettings.Settings.Add("indexRamBufferSizeMB", indexRamBufferSizeMB.ToString());
            config.AppSettings.Settings.Add("tsmClientOptionsFilePath", tsmClientOptionsFilePath);
            config.AppSettings.Settings.Add("numListBackupThreads", numListBackupThreads.ToString());
            config.AppSettings.Settings.Add("serviceStatusTimeoutSeconds", serviceStatusTimeout.ToString());    
            config.AppSettings.Settings.Add("backupServiceVolumeExposureFolder", _TemporalFolder);
            config.AppSettings.Settings.Add("vssComponentsInterval", _VssComponentsRefreshInterval.ToString());
            config.AppSettings.Settings.Add("vssTimeoutInSeconds", _VssTimeoutInSeconds.ToString());
            config.AppSettings.Settings.Add("liveServersInterval", _LiverServersRefreshInterval.ToString());
            config.AppSettings.Settings.Add("heartbeatInterval", _HeartbeatInterval.ToString());
            // "prevalenceFlushAfterCommand" is written back by the base class.
            config.AppSettings.Settings.Add("backupFarmConfig", backupFarmConfig.ToString());
            // Read through the property, which returns _SoaTimeout; an instance that never loaded
            // a value writes 0 here.
            config.AppSettings.Settings.Add("soaTimeoutSeconds", SoaTimeout.ToString());

            // The provider key is written only when raw text was read earlier; entries added to
            // VssProvidersConfig in code are not saved.
            if (!string.IsNullOrEmpty(vssProvidersConfigStr))
            {
                config.AppSettings.Settings.Add("vssProvidersConfig", vssProvidersConfigStr);
            }


            config.Save();
            // Makes later ConfigurationManager.AppSettings reads in this process reload the
            // section that was just saved, instead of using the cached copy.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Copies the base settings with base.CopyTo, then this class's fields, onto the given
        /// instance and returns that same instance. _SoaTimeout, _TemporalFolder, the VSS timeout,
        /// the heartbeat and live-servers intervals, the provider dictionary and its raw text are
        /// not assigned here, so the target keeps its own values for them. Debug and
        /// SqlQueryTimeout are assigned again after base.CopyTo.
        /// </summary>
        public BackupServiceConfig CopyTo(BackupServiceConfig config)
        {
            base.CopyTo(config);
            config.Debug = Debug;
            config.engineThreadPriority = engineThreadPriority;            
            config.managementService = managementService;
            config.maxNumberConcurrentOperations = maxNumberConcurrentOperations;
            config.progressStatusInterval = progressStatusInterval;            
            config.sendStatus = sendStatus;
            config.SqlQueryTimeout = SqlQueryTimeout;            
            config.writeBlockSize = writeBlockSize;
            config.fileReadNoCache = fileReadNoCache;
            config.spFileMemoryRestoreLimit = spFileMemoryRestoreLimit;
            config.spFileRestoreTempFileDirectory = spFileRestoreTempFileDirectory;
            config.maxNumWorkflowHistoryListItems = maxNumWorkflowHistoryListItems;
            config.soaProvider = soaProvider;
            config.backupFarmConfig = backupFarmConfig;           
            config.waitForDestinationFileClose = waitForDestinationFileClose;
            config.FileCopierBufferSize = fileCopierBufferSize;
            config.fileOpenNoBuffering = fileOpenNoBuffering;
            config.IndexMaxBufferedDocs = indexMaxBufferedDocs;   
            config.IndexRamBufferSizeMB = indexRamBufferSizeMB;
            config.TsmClientOptionsFilePath = tsmClientOptionsFilePath;
            config.numListBackupThreads = numListBackupThreads;
            config.serviceStatusTimeout = serviceStatusTimeout;
            config.VssComponentsRefreshInterval = _VssComponentsRefreshInterval;
            
            return config;
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Runs the base checks first, then puts each setting back into its allowed range, logging
        /// a warning and substituting the default on a violation; these checks do not throw. The
        /// bounds are inclusive: writeBlockSize 262144 to 16777216, fileCopierBufferSize 65536 to
        /// 2097152, numListBackupThreads 1 to 32, and maxNumberConcurrentOperations at least 1.
        /// Example: writeBlockSize 131072 is below 262144 and becomes 1048576.
        /// </summary>
        protected override void VerifyParamsAreValid()
        {
            base.VerifyParamsAreValid();

            // ReadValues already turns such text into Normal, so this catches values that arrive
            // through the property or CopyTo.
            if (engineThreadPriority == ThreadPriority.Highest || engineThreadPriority == ThreadPriority.AboveNormal)
            {
                Logger.Instance.Warn(string.Format(SharedResources.Warning_InvalidEngineThreadPriority, ThreadPriority.Normal));
                engineThreadPriority = ThreadPriority.Normal;
            }

            if (maxNumberConcurrentOperations < 1)
            {
                Logger.Instance.Warn(string.Format(SharedResources.Warning_InvalidMaxNumberConcurrentOperations, 1));
                maxNumberConcurrentOperations = 1;
            }

            if (writeBlockSize < 262144 || writeBlockSize > 16777216)
            {
                Logger.Instance.Warn(string.Format(SharedResources.Warning_InvalidWriteBlockSize, 262144, 16777216, 1048576));
                writeBlockSize = 1048576;
            }

            if (fileCopierBufferSize < 65536 || fileCopierBufferSize > 2097152)
            {
                Logger.Instance.Warn(string.Format(SharedResources.Warning_InvalidFileCopierBufferSize, 65536, 2097152, 1048576));
                fileCopierBufferSize = 1048576;
            }

            if (numListBackupThreads < 1 || numListBackupThreads > 32)
            {
                Logger.Instance.Warn(string.Format(SharedResources.Warning_InvalidNumListBackupThreads, 1, 32, 3));
                numListBackupThreads = 3;
            }

            // A null folder skips the check and stays null.
            if (_TemporalFolder != null)
            {
                // Uppercasing comes before the comparison, so "temp" and "Tmp" pass, and a path is
                // uppercased as well. Example: "c:\missing" becomes "C:\MISSING"; if
                // Directory.Exists returns false for it, a warning is logged and the folder
                // becomes "TEMP".
                _TemporalFolder = _TemporalFolder.ToUpper();
                if (_TemporalFolder != "TMP" && 
                    _TemporalFolder != "TEMP" &&
                    !Directory.Exists(_TemporalFolder))
                {
                    Logger.Instance.Warn(string.Format(SharedResources.Warning_InvalidFullBackupTemporalFolder, _TemporalFolder));
                    _TemporalFolder = "TEMP";                
                }
            }
        }

        #endregion Protected Methods

        /// <summary>
        /// Writes one "name = value" line for each instance field that reflection returns for the
        /// runtime type: this class's own fields plus inherited non-private ones, since private
        /// fields of the base are not returned. A null value prints as empty text, and the
        /// dictionary prints its type name.
        /// </summary>
        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();

            FieldInfo[] fields = GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (FieldInfo field in fields)
            {
                buffer.AppendLine(string.Format("{0} = {1}", field.Name, field.GetValue(this)));
            }

            return buffer.ToString();
        }
    }
}
