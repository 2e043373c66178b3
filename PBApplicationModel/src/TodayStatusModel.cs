using System.Collections.Generic;
using Melretro.Pointbackup.Shared.Service.Management.Alerting;

namespace Melretro.Pointbackup.Application.ManagementModels
{
    /// <summary>
    /// The console's summary of today: how many alerts of each type and how many operations in
    /// each status.
    /// </summary>
    public sealed class TodayStatusModel
    {
        private readonly Dictionary<AlertType, int> _AlertSummaryTotals = new Dictionary<AlertType, int>();
        private readonly Dictionary<string, int> _StatusSummaryTotals = new Dictionary<string, int>();

        public void ClearAlertSummaryTotals()
        {
            _AlertSummaryTotals.Clear();
        }

        public void ClearStatusSummaryTotals()
        {
            _StatusSummaryTotals.Clear();
        }
    }
}
