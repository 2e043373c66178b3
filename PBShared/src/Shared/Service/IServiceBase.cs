namespace Melretro.Pointbackup.Shared.Service
{
    /// <summary>
    /// Base of every service contract that an ISoaProvider hosts or connects to. WCF contracts
    /// derive from it and carry [ServiceContract] themselves.
    /// </summary>
    public interface IServiceBase
    {
    }
}
