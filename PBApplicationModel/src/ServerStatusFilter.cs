using System;

namespace Melretro.Pointbackup.Application.ManagementModels
{
    /// <summary>
    /// The time range of a status or alert search, in local time; both ends are included.
    /// </summary>
    public class ServerStatusFilter
    {
        public ServerStatusFilter(DateTime fromDate, DateTime toDate)
        {
            FromDate = fromDate;
            ToDate = toDate;
        }

        public DateTime FromDate { get; private set; }

        public DateTime ToDate { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} - {1}", FromDate, ToDate);
        }
    }
}
