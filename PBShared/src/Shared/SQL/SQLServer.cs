using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Shared.SQL
{
    /// <summary>
    /// A SQL server of the farm, with the names of its content databases by connection string.
    /// </summary>
    [Serializable]
    public class SQLServer
    {
        private readonly IDictionary<string, IEnumerable<string>> contentDBsByConnection = new Dictionary<string, IEnumerable<string>>();

        public SQLServer(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public IDictionary<string, IEnumerable<string>> ContentDBsByConnection
        {
            get { return contentDBsByConnection; }
        }
    }
}
