using System;
using System.Collections;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

namespace UpgradeObjects.Service
{
    /// <summary>
    /// Hosts and reaches the endpoints of the upgrade tools and their helper processes over .NET
    /// Remoting TCP ("tcp://host:port/&lt;contract full name&gt;"). Exceptions thrown by a remote
    /// call reach the caller as their own type.
    /// </summary>
    public static class Broker
    {
        /// <summary>
        /// Listens on uri's host and port and exposes serviceType there under objectUri, one
        /// instance per call. A port that cannot be listened on throws
        /// BrokerRegistrationException at once, without retrying.
        /// </summary>
        public static void RegisterService(Type serviceType, Uri uri, string objectUri)
        {
            IDictionary properties = new Hashtable();
            properties["name"] = "tcp" + uri.Port;
            properties["port"] = uri.Port;
            properties["bindTo"] = uri.Host;

            var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };

            TcpChannel channel;
            try
            {
                // The channel starts listening in its constructor.
                channel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider);
            }
            catch (SocketException e)
            {
                throw new BrokerRegistrationException(string.Format("Unable to listen on {0}: {1}", uri, e.Message), e);
            }

            ChannelServices.RegisterChannel(channel, false);
            RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
            RemotingConfiguration.RegisterWellKnownServiceType(serviceType, objectUri, WellKnownObjectMode.SingleCall);
        }

        /// <summary>
        /// Returns a proxy to the T endpoint at uri's host and port. The endpoint name is
        /// typeof(T).FullName.
        /// </summary>
        public static T GetServiceInstance<T>(Uri uri) where T : class, IServiceBase
        {
            string url = uri.GetLeftPart(UriPartial.Authority) + "/" + typeof(T).FullName;
            return (T)Activator.GetObject(typeof(T), url);
        }
    }
}
