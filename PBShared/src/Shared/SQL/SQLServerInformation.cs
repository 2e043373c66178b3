using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Shared.SQL
{
    /// <summary>
    /// What SQLHelper.GetSqlServerInformation learns about an instance.
    /// </summary>
    [Serializable]
    public class SQLServerInformation
    {
        #region Fields

        private readonly string _ServerName;
        private readonly bool _IsClustered;
        private readonly IList<string> _ClusterDrives = new List<string>();

        #endregion

        #region Constructors

        public SQLServerInformation(string serverName, string sqlVersion, bool isClustered)
        {
            _ServerName = serverName;
            _IsClustered = isClustered;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The physical NetBIOS name of the node running the instance.
        /// </summary>
        public string ServerName
        {
            get { return _ServerName; }
        }

        public bool IsClustered
        {
            get { return _IsClustered; }
        }

        /// <summary>
        /// The drives shared by the cluster nodes; empty for a stand-alone instance.
        /// </summary>
        public IList<string> ClusterDrives
        {
            get { return _ClusterDrives; }
        }

        /// <summary>
        /// The client alias (cliconfg) the instance name resolves to on this machine, or null.
        /// </summary>
        public string Cliconfg { get; set; }

        /// <summary>
        /// A failover cluster instance runs on one node at a time under an account other nodes
        /// must also know, so a data file attached from a node's own disk or owned by a local
        /// account cannot be relied on.
        /// </summary>
        public bool HasClusterLimitations
        {
            get { return _IsClustered; }
        }

        #endregion
    }
}
