/*
 * Tests that WcfBroker can host EchoService on a loopback net.tcp address, build a client proxy
 * from a list of candidate addresses, and close that proxy. Each test picks a port with FreePort,
 * registers the service there, then calls Echo through the returned channel. A fresh FreePort port
 * with nothing registered gives an address where connecting fails.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Service;
using Melretro.Pointbackup.Soa.Wcf;
using Xunit;

namespace Pointbackup.Tests
{
    [ServiceContract]
    public interface IEchoService : IServiceBase
    {
        [OperationContract]
        string Echo(string text);
    }

    public class EchoService : ServiceBase, IEchoService
    {
        public string Echo(string text)
        {
            return "echo " + text;
        }
    }

    /// <summary>
    /// Hosting a service and calling it over net.tcp through WcfBroker.
    /// </summary>
    [Collection("ExeConfig")]
    public class WcfBrokerTests
    {
        private readonly WcfBroker _Broker = new WcfBroker();

        internal static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port; stopping the listener frees
            // it for the service, though another process could still claim it first.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Uri Address(int port)
        {
            return new Uri(Broker.GetBaseAddressForProvider("127.0.0.1", port));
        }

        [Fact]
        public void RegisteredServiceAnswersThroughItsChannelUntilCleanedUp()
        {
            int port = FreePort();
            Assert.Equal("net.tcp://127.0.0.1:" + port, Broker.GetBaseAddressForProvider("127.0.0.1", port));
            _Broker.RegisterService<EchoService, IEchoService>(Address(port));

            IEchoService service = _Broker.GetServiceInstance<IEchoService>(new[] { Address(port) });
            Assert.Equal("echo hello", service.Echo("hello"));

            _Broker.CleanUpRemoteChannel(service);
            // The proxy is cast to IClientChannel to check that CleanUpRemoteChannel closed it.
            Assert.Equal(CommunicationState.Closed, ((IClientChannel)service).State);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(5)]
        public void FirstAddressThatAnswersIsUsed(int connectTimeout)
        {
            int port = FreePort();
            _Broker.RegisterService<EchoService, IEchoService>(Address(port));

            // Nothing listens on the first address, so Echo only succeeds if the broker falls
            // through to the second.
            IEchoService service = _Broker.GetServiceInstance<IEchoService>(new[] { Address(FreePort()), Address(port) }, connectTimeout);
            Assert.Equal("echo again", service.Echo("again"));
            _Broker.CleanUpRemoteChannel(service);
        }

        [Fact]
        public void AddressWhereNothingListensGivesPBException()
        {
            // When no address answers, the exception names the contract and wraps the underlying
            // failure.
            PBException ex = Assert.Throws<PBException>(() => _Broker.GetServiceInstance<IEchoService>(new[] { Address(FreePort()) }));
            Assert.Contains("IEchoService", ex.Message);
            Assert.NotNull(ex.InnerException);
        }
    }
}
