using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Shared.Service
{
    /// <summary>
    /// Settings a service receives at runtime (from the management service), by appSettings key.
    /// A key that was never set reads as null, so the receiver keeps its current value.
    /// </summary>
    [Serializable]
    public class ServiceConfiguration
    {
        #region Fields

        private readonly Dictionary<string, string> _Values = new Dictionary<string, string>();

        #endregion

        #region Properties

        /// <summary>
        /// The value stored under key, or null when there is none.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string value;
                return _Values.TryGetValue(key, out value) ? value : null;
            }
            set { _Values[key] = value; }
        }

        #endregion
    }
}
