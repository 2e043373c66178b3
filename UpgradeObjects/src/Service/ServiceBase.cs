using System;

namespace UpgradeObjects.Service
{
    /// <summary>
    /// Base of every remoting endpoint registered through the Broker. The remoting layer creates
    /// the instances, one per call, so a derived class needs a public parameterless constructor
    /// and keeps any state it shares in static members.
    /// </summary>
    public abstract class ServiceBase : MarshalByRefObject, IServiceBase
    {
        /// <summary>
        /// The endpoint lives as long as the process, not for a lease.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
