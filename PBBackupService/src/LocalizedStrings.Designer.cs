namespace Melretro.Pointbackup.Service.Backup {
    using System;
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class LocalizedStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal LocalizedStrings() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Melretro.Pointbackup.Service.Backup.LocalizedStrings", typeof(LocalizedStrings).Assembly);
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
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Using the VSS provider ids from the configuration.
        /// </summary>
        internal static string Using_ProviderIds_From_Config {
            get {
                return ResourceManager.GetString("Using_ProviderIds_From_Config", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No system VSS provider was found on this server.
        /// </summary>
        internal static string System_Provider_Not_Found {
            get {
                return ResourceManager.GetString("System_Provider_Not_Found", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Using the default system VSS provider {0}.
        /// </summary>
        internal static string Using_Default_Provider {
            get {
                return ResourceManager.GetString("Using_Default_Provider", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Using the first system VSS provider found, {0}.
        /// </summary>
        internal static string Using_First_System_Provider {
            get {
                return ResourceManager.GetString("Using_First_System_Provider", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Unexpected error while getting the farm's protection provider for the service applications.
        /// </summary>
        internal static string Unexpected_VssRequest_RestoreServiceApp {
            get {
                return ResourceManager.GetString("Unexpected_VssRequest_RestoreServiceApp", resourceCulture);
            }
        }
    }
}
