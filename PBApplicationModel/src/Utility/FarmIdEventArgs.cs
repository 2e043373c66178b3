/*
 * Event arguments carrying one farm Guid, set by the constructor and still publicly settable
 * afterwards.
 */
using System;

namespace Melretro.Pointbackup.Application.ManagementModels.Utility
{
    public class FarmIdEventArgs : EventArgs
    {
        public Guid FarmId {get;set;}

        public FarmIdEventArgs(Guid farmId)
        {
            FarmId = farmId;
        }
    }
}
