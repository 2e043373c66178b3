// Stands in for the farm's SQL service: the SQL servers that hold the farm's databases (see SPProtectionProvider.cs).
using System.Collections.Generic;

namespace Melretro.Pointbackup.Shared.SQL
{
    public interface ISQLService
    {
        IList<SQLServer> GetSqlServers();
    }
}
