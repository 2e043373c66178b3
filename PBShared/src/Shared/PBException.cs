/*
 * Exception type for this code's own errors; BackupSetRequest.BackupSetDirectory throws it when
 * the directory name or a needed root is missing.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.Pointbackup.Shared
{
    [Serializable]
    public class PBException : Exception
    {
        public PBException()
            : base()
        {
        }

        public PBException(string message)
            : base(message)
        {
        }

        public PBException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor, which lets this Serializable exception be rebuilt from
        /// serialized data.
        /// </summary>
        protected PBException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
