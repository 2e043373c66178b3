namespace UpgradeObjects.Service
{
    /// <summary>
    /// Base of every contract that an upgrade tool and its helper process expose to each other
    /// through the Broker.
    /// </summary>
    public interface IServiceBase
    {
    }
}
