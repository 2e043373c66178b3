/*
 * Holds a farm's name, central administration URL and user name as values set once by the
 * constructor; the private fields carry DataMember, so data contract serialization writes them
 * even though the properties have no setters.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.Pointbackup.Shared
{
    [Serializable]
    [DataContract]
    public class FarmGeneralInfo
    {
        [DataMember]
        private readonly string _farmName;
        [DataMember]
        private readonly string _centralAdminUrl;
        [DataMember]
        private readonly string _userName;

        public FarmGeneralInfo(string centralAdminUrl = "", string userName = "",string farmName = "")
        {
            _centralAdminUrl = centralAdminUrl;
            _userName = userName;
            _farmName = farmName;
        }

        public string FarmName
        {
            get { return _farmName; }
        }

        public string CentralAdminUrl
        {
            get { return _centralAdminUrl; }
        }

        public string UserName
        {
            get { return _userName; }
        }

        /// <summary>
        /// Shared instance with all three values empty, the same as calling the constructor with no
        /// arguments.
        /// </summary>
        public static FarmGeneralInfo Default=new FarmGeneralInfo("","","");
    }
}
