using System;

namespace Melretro.Pointbackup.Shared.Service
{
    /// <summary>
    /// Hosts services and hands out client channels to them over one transport.
    /// </summary>
    public interface ISoaProvider
    {
        /// <summary>
        /// Connects to the first of the given addresses that answers.
        /// </summary>
        T GetServiceInstance<T>(Uri[] uris) where T : IServiceBase;

        /// <summary>
        /// Connects to the first of the given addresses that answers, waiting at most
        /// connectTimeout seconds for each (0 uses the configured timeout).
        /// </summary>
        T GetServiceInstance<T>(Uri[] uris, int connectTimeout) where T : IServiceBase;

        /// <summary>
        /// Hosts the service T1 with the contract T2 at the given base address.
        /// </summary>
        void RegisterService<T1, T2>(Uri uri) where T1 : ServiceBase
                                              where T2 : IServiceBase;

        /// <summary>
        /// Closes a channel returned by GetServiceInstance.
        /// </summary>
        void CleanUpRemoteChannel(IServiceBase service);
    }
}
