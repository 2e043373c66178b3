using System;

namespace Melretro.Pointbackup.Application.ManagementModels
{
    /// <summary>
    /// The console's connection to a farm: the farm, and the management service that serves it.
    /// </summary>
    public class FarmConnection
    {
        public FarmConnection(Guid farmId, Uri managementServiceEndpoint)
        {
            Id = farmId;
            ManagementServiceEndpoint = managementServiceEndpoint;
        }

        /// <summary>
        /// A connection is known by the id of its farm.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// The farm the connection is active on: the same id as Id.
        /// </summary>
        public Guid ActiveFarm
        {
            get { return Id; }
        }

        /// <summary>
        /// Base address of the management service, e.g. net.tcp://server:port.
        /// </summary>
        public Uri ManagementServiceEndpoint { get; private set; }
    }
}
