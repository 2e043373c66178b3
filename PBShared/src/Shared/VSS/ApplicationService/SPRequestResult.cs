using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Shared.VSS.ApplicationService
{
    /// <summary>
    /// The outcome of a request to the farm, such as a service application backup, with the
    /// error of each component that failed, by component name.
    /// </summary>
    [Serializable]
    public class SPRequestResult
    {
        private readonly IDictionary<string, SPRequestError> failedComponents = new Dictionary<string, SPRequestError>();

        public RequestStatus Status { get; set; }

        public IDictionary<string, SPRequestError> FailedComponents
        {
            get { return failedComponents; }
        }
    }

    /// <summary>
    /// The error of one component of a farm request.
    /// </summary>
    [Serializable]
    public class SPRequestError
    {
        public SPRequestError(string componentName, string message)
        {
            ComponentName = componentName;
            Message = message;
        }

        public string ComponentName { get; private set; }

        public string Message { get; private set; }
    }

    /// <summary>
    /// Outcome of a farm request: all done, done with warnings, or failed.
    /// </summary>
    public enum RequestStatus
    {
        Success,
        AllWarning,
        Failed
    }
}
