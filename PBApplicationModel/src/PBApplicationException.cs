using System;
using System.Runtime.Serialization;

namespace Melretro.Pointbackup.Application.ManagementModels
{
    /// <summary>
    /// An error of the console with a message fit for display; the original error is the inner
    /// exception.
    /// </summary>
    [Serializable]
    public class PBApplicationException : Exception
    {
        public PBApplicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected PBApplicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
