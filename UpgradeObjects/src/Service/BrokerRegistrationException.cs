using System;
using System.Runtime.Serialization;

namespace UpgradeObjects.Service
{
    /// <summary>
    /// Thrown by Broker.RegisterService when the requested port cannot be listened on, so that the
    /// caller can try the next port.
    /// </summary>
    [Serializable]
    public class BrokerRegistrationException : Exception
    {
        public BrokerRegistrationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected BrokerRegistrationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
