using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace ExportBackupSetService.Service
{
    /// <summary>
    /// Binds the types of stored data to the assemblies of this process only when their versions
    /// match. The CLR refuses a strong-named reference to another version of an assembly it has;
    /// Mono loads such an assembly anyway when it is not in the GAC. This binder keeps the
    /// refusal, so that data written with the current release (PBShared 1.1.0.9900) fails here
    /// with the FileLoadException the upgrade tools take for "already upgraded", instead of
    /// binding to this process's PBShared 1.0.0.0.
    /// </summary>
    internal sealed class Release11SerializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            var requested = new AssemblyName(assemblyName);
            Assembly assembly = Assembly.Load(requested.Name);

            if (requested.Version != null && assembly.GetName().Version != requested.Version)
            {
                throw new FileLoadException(
                    string.Format("Could not load file or assembly '{0}' or one of its dependencies. The located assembly's manifest definition does not match the assembly reference.", assemblyName),
                    assemblyName);
            }

            // The formatter's own binding resolves the type.
            return null;
        }
    }
}
