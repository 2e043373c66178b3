using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Net.Security;
using Melretro.Pointbackup.Shared.Service;
using Melretro.Pointbackup.Shared;
using System.Configuration;
using System.ServiceModel.Channels;

namespace Melretro.Pointbackup.Soa.Wcf
{
   public class WcfBroker :
      ISoaProvider
   {
      #region [ Methods ]

      #region [ ISoaProvider implementation ]

      public T GetServiceInstance<T>(Uri[] uris) where T : IServiceBase
      {
         return GetServiceInstance<T>(uris, 0);
      }

      public T GetServiceInstance<T>(Uri[] uris, int connectTimeout) where T : IServiceBase
      {
         Type contractType = typeof(T);
         Exception lastException = null;
         foreach (Uri uri in uris)
         {
            try
            {
               EndpointAddress endPointAddress = new EndpointAddress(string.Format("{0}/{1}", uri.GetLeftPart(UriPartial.Authority), contractType.FullName));
               // Our use cases don't benefit from access multiple endpoint addresses, so just use the first working one.
               T serviceInstance = GetChannelFactory<T>(connectTimeout).CreateChannel(endPointAddress);
               ((IClientChannel)serviceInstance).Open();

               // Connection test passed, so return reference.
               return serviceInstance;
            }
            catch (Exception ex)
            {
               lastException = ex;
            }               
         }
         throw new PBException(string.Format("Unable to connect to any of {0} endpoints.  Last error received: ", contractType.Name), lastException);
      }
      
      public void RegisterService<T1,T2>(Uri uri) where T1 : ServiceBase 
                                                    where T2 : IServiceBase
      {
         Type serviceType = typeof(T1);
         Type contractType = typeof(T2);
         int retries = 10;
         while (true)
         {
            try
            {
               ServiceHost serviceHost = new ServiceHost(serviceType, uri);
               NetTcpBinding serviceBinding = new NetTcpBinding(SecurityMode.Transport);
               serviceBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
               serviceBinding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
               serviceBinding.MaxReceivedMessageSize = int.MaxValue;
               serviceBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
               serviceBinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
               serviceBinding.ReaderQuotas.MaxDepth = int.MaxValue;
               serviceBinding.ReceiveTimeout = TimeSpan.FromSeconds(GetConfiguredTimeout());

               
               // Add an Endpoint for the service contract.
               serviceHost.AddServiceEndpoint(contractType, serviceBinding, contractType.FullName);


               // Open the ServiceHost to start listening for messages.
               serviceHost.Open();
               Logger.Instance.Info(string.Format("Service registered after {0} seconds.", 10 * (10 - retries)));
            }
            catch (System.ServiceModel.AddressAlreadyInUseException)
            {
               // Address already in use by non-service process has interfered.  Retry after a delay in case other process is terminating.
               if (retries <= 0)
                  throw;
               Logger.Instance.Debug(string.Format("Failed to register interface {0} at URI {1} because address is in use.  Pausing for {2} seconds and retrying to give terminating processes a chance to release address...", contractType.FullName, uri, 10));
               retries--;
               Thread.Sleep(TimeSpan.FromSeconds(10));
               continue;
            }
            break;
         }
      }

      public void CleanUpRemoteChannel(IServiceBase service)
      {
         if (service == null) return;
         IClientChannel channel = (IClientChannel)service;
         try
         {
            // Clean up the service instance properly.  Very important that instances 
            // are closed on the client so that the service implementations can be disposed properly.
            channel.Close();
         }
         catch
         {
            channel.Abort();
         }
         finally
         {
            channel.Dispose();
         }
      }
      #endregion

      private static ChannelFactory<T> GetChannelFactory<T>(int connectTimeout) where T : IServiceBase
      {
         ChannelFactory<T> channelFactory;
         if (connectTimeout == 0)
         {
            lock (channelFactoriesLock)
            {
               if (!channelFactories.ContainsKey(typeof(T)))
               {
                  channelFactory = CreateChannelFactory<T>(connectTimeout);
                  channelFactories.Add(typeof(T), channelFactory);
               }
               else
               {
                  channelFactory = (ChannelFactory<T>)channelFactories[typeof(T)];
                  
                  // Critical bug in WCF: sometimes channel factory throws exception when opening (TCP port sharing service disabled?).  Workaround is to check if channel factory's state is not "Opened" and if not, close and reopen.  StateChanged event fires only, but no indication of transition back to a working state, so always simply retry.
                  if (channelFactory.State != CommunicationState.Opened)
                     channelFactory = CloseAndReopenChannelFactory(channelFactory, connectTimeout);
               }
            }
         }
         else      // If specific connectTimeout was specified, don't use or update cached factory.
            channelFactory = CreateChannelFactory<T>(connectTimeout);
         return channelFactory;
      }

      private static ChannelFactory<T> CreateChannelFactory<T>(int connectTimeout) where T : IServiceBase
      {
         NetTcpBinding serviceBinding = new NetTcpBinding(SecurityMode.Transport)
                                        {Security = { Transport =
                                                   { ClientCredentialType = TcpClientCredentialType.Windows,
                                                     ProtectionLevel = ProtectionLevel.EncryptAndSign } },
                                                MaxReceivedMessageSize = int.MaxValue,
                                                ReaderQuotas = { MaxStringContentLength = int.MaxValue, 
                                                                 MaxArrayLength = int.MaxValue, 
                                                                 MaxDepth = int.MaxValue }};
         // Message delivery timeout (default to current value in config file in case comes in as zero):  This is the amount of time WCF waits between sequential message packets before it kills an upload/download operation (such as sending a backup).  Make it configurable from the config file, and set it to five minutes by default

         if (connectTimeout <= 0)
            connectTimeout = GetConfiguredTimeout();
         serviceBinding.SendTimeout = TimeSpan.FromSeconds(connectTimeout);

         ChannelFactory<T> channelFactory = new ChannelFactory<T>(serviceBinding);

         // Melretro.Pointbackup.Shared.Service.ISoaProvider.InvokeMethod and InvokeMethodAsync pass a dictionary of state so can't throw "Max items in object graph exceeded" exceptions
         foreach (OperationDescription desc in channelFactory.Endpoint.Contract.Operations)
             {
                 DataContractSerializerOperationBehavior dataContractBehavior = desc.Behaviors.Find<DataContractSerializerOperationBehavior>();
                 if (null != dataContractBehavior)
                     dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
             }

         channelFactory.Open();
         return channelFactory;
      }

      private static int GetConfiguredTimeout()
      {
         // Message delivery timeout (default to current value in config file in case comes in as zero):  This is the amount of time WCF waits between sequential message packets before it kills an upload/download operation (such as sending a backup).  Make it configurable from the config file, and set it to five minutes by default

         int msgTimeout = 300;   // If read of config setting fails, use default 5 minute timeout.

         string soaTimeout = ConfigurationManager.AppSettings["soaTimeoutSeconds"];

         int parsedTimeout;
         if (!string.IsNullOrEmpty(soaTimeout) && int.TryParse(soaTimeout, out parsedTimeout) && parsedTimeout > 0)
            msgTimeout = parsedTimeout;
         return msgTimeout;
      }

 
      private static ChannelFactory<T> CloseAndReopenChannelFactory<T>(ChannelFactory<T> channelFactory, int connectTimeout) where T : IServiceBase
      {
         try
         {
            channelFactory.Close();
         }
         catch
         {
            channelFactory.Abort();
         }
         channelFactories.Remove(typeof(T));
         channelFactory = CreateChannelFactory<T>(connectTimeout);
         channelFactories.Add(typeof(T), channelFactory);
         return (channelFactory);
      }

      #endregion

      private static readonly Dictionary<Type, object> channelFactories = new Dictionary<Type, object>();
      private static readonly object channelFactoriesLock = new object();
   
   }
}
