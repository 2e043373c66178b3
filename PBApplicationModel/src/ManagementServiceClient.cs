using Melretro.Pointbackup.Shared.Service.Management;
using Melretro.Pointbackup.Shared.Service.Management.Alerting;
using Melretro.Pointbackup.Shared.Service.SearchConditions;
using Melretro.Pointbackup.Shared.VSS;
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;

namespace Melretro.Pointbackup.Application.ManagementModels
{
    /// <summary>
    /// The console's side of one channel to a management service: each call goes to the channel.
    /// </summary>
    internal sealed class ManagementServiceClient : IManagementService
    {
        private readonly IManagementService _Channel;

        public ManagementServiceClient(IManagementService channel)
        {
            _Channel = channel;
        }

        /// <summary>
        /// The WCF channel, for its state and for closing it.
        /// </summary>
        public IManagementService Channel
        {
            get { return _Channel; }
        }

        public bool IsUserLocalAdmin(string username)
        {
            return _Channel.IsUserLocalAdmin(username);
        }

        public bool IsUserSPFarmAdmin(string username, Guid farmId)
        {
            return _Channel.IsUserSPFarmAdmin(username, farmId);
        }

        public bool IsUserFullControlByPolicy(Guid webAppId, string webAppName, string username, Guid farmId)
        {
            return _Channel.IsUserFullControlByPolicy(webAppId, webAppName, username, farmId);
        }

        public bool IsLocalFarmMoss(Guid farmId)
        {
            return _Channel.IsLocalFarmMoss(farmId);
        }

        public Dictionary<string, long> RetrieveDatabasesSize(IList<VssComponent> databaseComponents, Guid farmId)
        {
            return _Channel.RetrieveDatabasesSize(databaseComponents, farmId);
        }

        public AlertConfig GetDefaultAlertConfig()
        {
            return _Channel.GetDefaultAlertConfig();
        }

        public void SaveAlertConfig(AlertConfig alertConfig)
        {
            _Channel.SaveAlertConfig(alertConfig);
        }

        public void TestSmtpConnection(AlertConfig alertConfig)
        {
            _Channel.TestSmtpConnection(alertConfig);
        }

        /// <summary>
        /// Sent to the channel's RealProxy as a call message, and the out arguments taken from
        /// its return message: Mono's transparent proxy copies a Nullable out argument into the
        /// caller's variable wrongly (a date comes back as 01/01/0001).
        /// </summary>
        public List<SearchAlertResult> SearchAlertsForUI(List<SearchCondition> conditions, out bool fullResultsReturned, out DateTime? newLastModifiedDate)
        {
            MethodCall call = new MethodCall(new Header[]
            {
                new Header("__TypeName", typeof(IManagementService).AssemblyQualifiedName),
                new Header("__MethodName", "SearchAlertsForUI"),
                new Header("__MethodSignature", new Type[] { typeof(List<SearchCondition>), typeof(bool).MakeByRefType(), typeof(DateTime?).MakeByRefType() }),
                new Header("__Args", new object[] { conditions, null, null })
            });
            IMethodReturnMessage result = (IMethodReturnMessage)RemotingServices.GetRealProxy(_Channel).Invoke(call);
            if (result.Exception != null)
            {
                throw result.Exception;
            }
            fullResultsReturned = (bool)result.GetOutArg(0);
            newLastModifiedDate = (DateTime?)result.GetOutArg(1);
            return (List<SearchAlertResult>)result.ReturnValue;
        }
    }
}
