// Stands in for what Windows knows of this machine (its volumes, VSS providers and VSS writers): the machine
// description file whose path is in the environment variable PB_STANDIN_MACHINE. The writers' backup stamps are kept
// in "<description>.stamps.xml" beside it.
//
// <machine>
//   <provider id="GUID" type="System" />                  a VSS provider; type: System, Software or Hardware
//   <volume name="\\?\Volume{GUID}\">                     a volume and the folders it is mounted at; a snapshot of the
//     <mountPoint>/</mountPoint>                          volume exposes its first mount point
//     <mountPoint>/mnt/data</mountPoint>
//   </volume>
//   <writer id="GUID" instanceId="GUID" name="SqlServerWriter">
//     <component logicalPath="SRV1" name="WSS_Content" type="Database" caption="Content database">
//       <file path="/srv/sql" spec="WSS_Content.mdf" recursive="false" />     spec: a file name, or * for a folder
//       <dependency writerId="GUID" logicalPath="SRV1" name="WSS_Logs" />
//     </component>                                        type: Database or FileGroup; logicalPath may be left out
//   </writer>
// </machine>
//
// The stamp file, written by BackupComplete after a Full backup (one entry per component, the latest full):
// <stamps>
//   <component writerId="GUID" logicalPath="SRV1" name="WSS_Content" stamp="TEXT">
//     <file path="/srv/sql" spec="WSS_Content.mdf" length="BYTES" blocks="BASE64" />   MD5 of each 64 KiB block
//   </component>
// </stamps>
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WindowsStandIn
{
    internal static class MachineDescription
    {
        private const string PathVariable = "PB_STANDIN_MACHINE";

        public static XElement Load()
        {
            return XDocument.Load(DescriptionPath).Root;
        }

        public static XElement LoadStamps()
        {
            return File.Exists(StampsPath) ? XDocument.Load(StampsPath).Root : new XElement("stamps");
        }

        public static void SaveStamps(XElement stamps)
        {
            stamps.Save(StampsPath);
        }

        /// <summary>
        /// The volume with this volume name or mount point. Paths compare case-insensitively, with or without their
        /// trailing separator, as Windows compares them.
        /// </summary>
        public static XElement FindVolume(XElement machine, string nameOrMountPoint)
        {
            return machine.Elements("volume").FirstOrDefault(v => string.Equals((string)v.Attribute("name"), nameOrMountPoint, StringComparison.OrdinalIgnoreCase)
                || v.Elements("mountPoint").Any(m => string.Equals(TrimSeparator(m.Value), TrimSeparator(nameOrMountPoint), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The folder a volume's snapshot shows: its first mount point.
        /// </summary>
        public static string GetRoot(XElement volume)
        {
            return volume.Elements("mountPoint").First().Value;
        }

        private static string TrimSeparator(string path)
        {
            string trimmed = path.TrimEnd('/', '\\');
            return trimmed.Length == 0 && path.Length > 0 ? path.Substring(0, 1) : trimmed;
        }

        private static string DescriptionPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(PathVariable);
                if (string.IsNullOrEmpty(path))
                {
                    throw new InvalidOperationException(PathVariable + " does not name the machine description file.");
                }
                return path;
            }
        }

        private static string StampsPath
        {
            get { return DescriptionPath + ".stamps.xml"; }
        }
    }
}
