namespace Melretro.Pointbackup.Shared {
    using System;
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class SharedResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal SharedResources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Melretro.Pointbackup.Shared.SharedResources", typeof(SharedResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Object cannot be null.
        /// </summary>
        public static string Exception_NullObject {
            get {
                return ResourceManager.GetString("Exception_NullObject", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The number of threads must be between 1 and 10.
        /// </summary>
        public static string Exception_ThreadCount {
            get {
                return ResourceManager.GetString("Exception_ThreadCount", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Error reading the backup service configuration; the default values are used.
        /// </summary>
        public static string Exception_BackupServiceConfig_UsingDefaultValues {
            get {
                return ResourceManager.GetString("Exception_BackupServiceConfig_UsingDefaultValues", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The engine thread priority is not valid; {0} is used.
        /// </summary>
        public static string Warning_InvalidEngineThreadPriority {
            get {
                return ResourceManager.GetString("Warning_InvalidEngineThreadPriority", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The maximum number of concurrent operations is not valid; {0} is used.
        /// </summary>
        public static string Warning_InvalidMaxNumberConcurrentOperations {
            get {
                return ResourceManager.GetString("Warning_InvalidMaxNumberConcurrentOperations", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The write block size must be between {0} and {1} bytes; {2} is used.
        /// </summary>
        public static string Warning_InvalidWriteBlockSize {
            get {
                return ResourceManager.GetString("Warning_InvalidWriteBlockSize", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The file copier buffer size must be between {0} and {1} bytes; {2} is used.
        /// </summary>
        public static string Warning_InvalidFileCopierBufferSize {
            get {
                return ResourceManager.GetString("Warning_InvalidFileCopierBufferSize", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The number of list backup threads must be between {0} and {1}; {2} is used.
        /// </summary>
        public static string Warning_InvalidNumListBackupThreads {
            get {
                return ResourceManager.GetString("Warning_InvalidNumListBackupThreads", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The full backup temporal folder {0} is not valid; the TEMP folder is used.
        /// </summary>
        public static string Warning_InvalidFullBackupTemporalFolder {
            get {
                return ResourceManager.GetString("Warning_InvalidFullBackupTemporalFolder", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The temporal folder could not be validated; the system temp folder is used: {0}.
        /// </summary>
        public static string Warning_ProblemOnTemporalFolderValidation {
            get {
                return ResourceManager.GetString("Warning_ProblemOnTemporalFolderValidation", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SPBFarmConfiguration.
        /// </summary>
        public static string FullFarmBackup_FarmConfigurationFolder {
            get {
                return ResourceManager.GetString("FullFarmBackup_FarmConfigurationFolder", resourceCulture);
            }
        }
    }
}
